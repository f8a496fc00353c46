/*
 * Checks that a configured server answers a ping from an expected IPv4 address, then asks which
 * office the user is in, reads a domain username and a masked password, and maps that office's
 * network shares to drive letters by running net.exe. Main drives the flow: PingServer gates
 * everything, and each MapNetworkDrive call first frees its drive letter through UnmapDrive. It
 * then builds the net.exe command line with QuoteArgument for the credentials. No state is shared
 * between calls; the credentials are passed as arguments each time.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;

namespace DomainAssist
{
    /// <summary>
    /// Holds only static members; Main is the entry point and the other methods are helpers it
    /// calls in sequence.
    /// </summary>
    sealed class Module1
    {
        /// <summary>
        /// Returns without further prompts if the office choice is not 1 to 3, and ends the
        /// application if the ping check fails.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Console.WriteLine("Welcome to WelnoRio Domain Environment Setup Script.");
            Console.WriteLine("=======================================================");
            Console.WriteLine("This script will assit in setting up an environment in your system to access WelnoRio Network in secured way.");
            Console.WriteLine("");
            if (PingServer())
            {
                Console.WriteLine("Validation on Handshake is successful.");
                Console.WriteLine("=======================================");
                Console.WriteLine("Please Select any of the following options:");
                Console.WriteLine("1 - If you are from Chennai Office");
                Console.WriteLine("2 - If you are from Bangalore Office");
                Console.WriteLine("3 - Others");
                Console.WriteLine("Please provide your input: ");
                // A reply that is not a number counts as 0. Like any number other than 1 to 3, it
                // skips the rest and ends the program.
                int option = 0;
                try
                {
                    option = Conversions.ToInteger(Console.ReadLine());
                }
                catch (Exception)
                {
                }
                if (option == 1 || option == 2 || option == 3)
                {
                    string username, password;
                    // Repeats until both a username and a password are non-empty; a null username,
                    // which ReadLine returns when input ends, also counts as empty and repeats the
                    // prompt.
                    while (true)
                    {
                        Console.WriteLine("Please enter your username alongwith domain (user@welnorio.example): ");
                        username = Console.ReadLine();
                        Console.WriteLine("Please enter your domain password : ");
                        Console.CursorVisible = false; // Hide cursor
                        // The keys are read without echo, so the password is not shown on screen.
                        password = "";
                        ConsoleKeyInfo key;
                        while ((key = Console.ReadKey(true)).Key != ConsoleKey.Enter)
                        {
                            // Backspace removes the last typed character and does nothing when the
                            // password is already empty.
                            if (key.Key == ConsoleKey.Backspace)
                            {
                                if (password.Length > 0)
                                    password = password.Substring(0, password.Length - 1);
                            }
                            else if (!char.IsControl(key.KeyChar))
                                password += key.KeyChar;
                        }
                        Console.WriteLine();
                        if (!(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)))
                        {
                            break;
                        }
                        Console.WriteLine("Please provide your username and password, failing which we cannot proceed further.");
                    }

                    Console.WriteLine("Note: Please note this app does not validate the username / password with your domain. Hence, if you map drive fails, it is possible this might be due to wrong credentials.");
                    // Each choice maps its own fixed set of shares. Choice 1 maps six letters,
                    // choice 2 maps one, and choice 3 maps none before printing the same closing
                    // message.
                    if (option == 1)
                    {
                        MapNetworkDrive('Z', @"\\chnsvr\Work Basket", username, password);
                        MapNetworkDrive('Y', @"\\chnsvr\CFC & Data", username, password);
                        MapNetworkDrive('X', @"\\chnsvr\Academics & Admin", username, password);
                        MapNetworkDrive('W', @"\\chnsvr\Accounts", username, password);
                        MapNetworkDrive('U', @"\\chnsvr\Holdings", username, password);
                        MapNetworkDrive('S', @"\\chnsvr\Scans", username, password);
                        Console.WriteLine("All Drives have been mapped. Thank you.");
                        Console.ReadKey();
                    }
                    else if (option == 2)
                    {
                        MapNetworkDrive('Z', @"\\chnsvr\BGL", username, password);
                        Console.WriteLine("All Drives have been mapped. Thank you.");
                        Console.ReadKey();
                    }
                    else if (option == 3)
                    {
                        Console.WriteLine("All Drives have been mapped. Thank you.");
                        Console.ReadKey();
                    }
                }
            }
            else
            {
                Console.WriteLine("Connection/Handshaking with CHNSVR Server failed. Please make sure VPN Connection is established.");
                Console.WriteLine("Please connect / reconnect with VPN and try again.");
                Console.ReadKey();
                ProjectData.EndApp();
            }
        }
        /// <summary>
        /// Any exception, including one raised by UnmapDrive or by starting net.exe, is swallowed
        /// here, so one failed mapping does not stop the later calls in Main.
        /// </summary>
        public static void MapNetworkDrive(char driveLetter, string networkPath, string username, string password)
        {
            try
            {
                // Removes whatever is on the letter first so that net use can assign it; if
                // nothing was mapped, UnmapDrive just prints its error message and mapping
                // continues.
                UnmapDrive(driveLetter.ToString());
                var processInfo = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    Arguments = $"use {driveLetter}: \"{networkPath}\" /user:{QuoteArgument(username)} {QuoteArgument(password)}",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                using (var process = new Process())
                {
                    process.StartInfo = processInfo;
                    process.Start();
                    process.WaitForExit();

                    // net.exe exits with 0 on success; any other code is only reported, not
                    // retried.
                    if (process.ExitCode == 0)
                        Console.WriteLine($"Drive {driveLetter} mapped to {networkPath} successfully.");
                    else
                        Console.WriteLine($"Failed to map drive {driveLetter} to {networkPath}. Error code: {process.ExitCode}");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps a value in double quotes using the usual Windows argument-parsing rules.
        /// Backslashes are counted and only doubled when they precede a quote or the closing quote.
        /// For example, a\"b becomes "a\\\"b": the one backslash before the quote turns into three
        /// (2×1+1). A trailing backslash, as in c:\, becomes "c:\\". Null yields an empty quoted
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are held back because how many to write depends on the character
                // that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Doubling the trailing run keeps the closing quote from being read as an escaped
            // quote.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Runs net use with /DELETE on the given letter and waits for it to finish; success is
        /// judged only by exit code 0.
        /// </summary>
        public static void UnmapDrive(string driveLetter)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = "net.exe",
                Arguments = $"use {driveLetter}: /DELETE"
            };

            using var process = Process.Start(processInfo);
            process.WaitForExit();

            if (process.ExitCode == 0)
            {
                Console.WriteLine("The drive was unmapped successfully.");
            }
            else
            {
                Console.WriteLine("An error occurred while unmapping the drive.");
            }
        }
        public static bool PingServer()
        {
            // The CHNSVR environment variable, when set, overrides the default host name; the same
            // pattern is used for the expected address below.
            string CHNSVR = Environment.GetEnvironmentVariable("CHNSVR") ?? "chnsvr.welnorio.example";
            var ping = new Ping();
            var options = new PingOptions();
            options.DontFragment = true;
            byte[] buffer = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
            int timeout = 1000;
            PingReply reply;
            try
            {
                // Only PingException is handled; a timeout does not throw but comes back as a
                // non-Success status and is reported as a failed connection.
                reply = ping.Send(CHNSVR, timeout, buffer, options);
            }
            catch (PingException)
            {
                Console.WriteLine("Connection to " + CHNSVR + " failed");
                return false;
            }
            Console.WriteLine("Please wait............ We are establishing connection with CHNSVR Server...........");
            if (reply.Status == IPStatus.Success)
            {
                // Converting to IPv4 lets an IPv4-mapped IPv6 reply compare equal to the dotted
                // address string.
                string ipAddress = reply.Address.MapToIPv4().ToString();
                // CompareString with text comparison off compares the strings exactly and returns
                // 0 only when they match, so a reply from any other address fails validation.
                if (Operators.CompareString(ipAddress, Environment.GetEnvironmentVariable("CHNSVR_ADDRESS") ?? "192.168.1.253", false) == 0)
                {
                    Console.WriteLine("Handshake Successful. We are validating the handshake. Please wait...............");
                    Console.WriteLine("");
                    return true;
                }
                else
                {
                    Console.WriteLine("The Script identified a validation error with " + CHNSVR);
                    return false;
                }
            }
            else
            {
                Console.WriteLine("Connection to " + CHNSVR + " failed");
                return false;
            }
        }
    }
}
