/*
 * Runs the built console program end to end in a terminal and checks both what it prints and what
 * it leaves on disk. Each mapping test builds a temporary tree with Folder and hands its shares
 * and drives subfolders to Run through environment variables. It then types a fixed answer
 * sequence and inspects the captured terminal text. Mapped drives are checked as symbolic links in
 * drives, named after the letter plus a colon. Handshake outcomes are steered by the server name
 * and address variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DomainAssist.Tests
{
    public class Module1Tests
    {
        /// <summary>
        /// Goes five directories up from the test binaries' folder, so changing the build output
        /// depth breaks this path.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        /// <summary>
        /// Runs the built program in a terminal, as a user does, since Console.ReadKey needs one,
        /// with stubs/ first on PATH and the server set to this machine. The input is typed in
        /// whole, and what the terminal showed is returned.
        /// </summary>
        private static string Run(string input, string shares = "", string drives = "", string address = "127.0.0.1", string server = "localhost")
        {
            // script runs the command inside a pseudo-terminal: -q keeps it quiet, -e passes on
            // the child's exit code, -c names the command, and /dev/null discards the typescript
            // log.
            var start = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("-qec");
            start.ArgumentList.Add($"dotnet '{Path.Combine(AppContext.BaseDirectory, "DomainAssist.dll")}'");
            start.ArgumentList.Add("/dev/null");
            // Putting stubs first lets its commands shadow the system ones of the same name.
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["CHNSVR"] = server;
            start.Environment["CHNSVR_ADDRESS"] = address;
            start.Environment["NET_SHARES"] = shares;
            start.Environment["NET_DRIVES"] = drives;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing input marks its end, so the program gets no more keys instead of waiting
                // for them.
                process.StandardInput.Close();
                // Reading starts before the wait so that a full output pipe cannot stall the child
                // while the test waits on it.
                var output = process.StandardOutput.ReadToEndAsync();
                // After 60 seconds the whole process tree is killed, and whatever output was read
                // so far is returned.
                if (!process.WaitForExit(60000))
                    process.Kill(true);
                return output.Result;
            }
        }

        /// <summary>
        /// Creates shares/chnsvr/&lt;name&gt; for each name and an empty drives folder; with no
        /// names, shares is never created.
        /// </summary>
        private static string Folder(params string[] shares)
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            foreach (string share in shares)
                Directory.CreateDirectory(Path.Combine(root, "shares", "chnsvr", share));
            Directory.CreateDirectory(Path.Combine(root, "drives"));
            return root;
        }

        [Fact]
        public void Handshake_with_this_machine_shows_the_office_menu()
        {
            string output = Run("4\n");
            Assert.Contains("Validation on Handshake is successful.", output);
            Assert.Contains("3 - Others", output);
            Assert.DoesNotContain("Please enter your username", output);
            // Non-numeric input must neither crash nor lead to the credential prompt.
            string word = Run("one\n");
            Assert.DoesNotContain("Unhandled exception", word);
            Assert.DoesNotContain("Please enter your username", word);
        }

        [Fact]
        public void Handshake_fails_on_another_address_or_an_unknown_name()
        {
            string wrongAddress = Run("q", address: "127.0.0.2");
            Assert.Contains("The Script identified a validation error with localhost", wrongAddress);
            string unknownName = Run("q", server: "chnsvr.invalid");
            Assert.Contains("Connection to chnsvr.invalid failed", unknownName);
            foreach (string output in new[] { wrongAddress, unknownName })
            {
                Assert.Contains("Please connect / reconnect with VPN and try again.", output);
                Assert.DoesNotContain("Please Select any of the following options:", output);
            }
        }

        [Fact]
        public void Chennai_maps_its_six_drives_and_reports_a_missing_share()
        {
            // Scans is left out, so mapping S must fail with code 2 and leave no S: entry.
            string root = Folder("Work Basket", "CFC & Data", "Academics & Admin", "Accounts", "Holdings");
            string output = Run("1\nme@welnorio.example\nsecret\nq", Path.Combine(root, "shares"), Path.Combine(root, "drives"));
            var mapped = new[] { ('Z', "Work Basket"), ('Y', "CFC & Data"), ('X', "Academics & Admin"), ('W', "Accounts"), ('U', "Holdings") };
            foreach (var (letter, share) in mapped)
            {
                Assert.Contains($@"Drive {letter} mapped to \\chnsvr\{share} successfully.", output);
                // LinkTarget shows that each link points at its share folder.
                Assert.Equal(Path.Combine(root, "shares", "chnsvr", share), new FileInfo(Path.Combine(root, "drives", letter + ":")).LinkTarget);
            }
            Assert.Contains(@"Failed to map drive S to \\chnsvr\Scans. Error code: 2", output);
            Assert.False(File.Exists(Path.Combine(root, "drives", "S:")));
        }

        [Fact]
        public void Bangalore_asks_again_frees_Z_and_maps_it_with_awkward_credentials()
        {
            string root = Folder("BGL", "Elsewhere");
            string z = Path.Combine(root, "drives", "Z:");
            // Z is already linked elsewhere, so the run must unmap it before relinking it to BGL.
            File.CreateSymbolicLink(z, Path.Combine(root, "shares", "chnsvr", "Elsewhere"));
            // The blank first answer makes the program ask again, and splitting into two parts
            // proves the warning appeared exactly once. The later credentials carry a backslash, a
            // quote and spaces.
            string output = Run("2\n\nsecret\nme\\\"x y\nse cret\nq", Path.Combine(root, "shares"), Path.Combine(root, "drives"));
            Assert.Equal(2, output.Split("failing which we cannot proceed further.").Length);
            Assert.Contains("The drive was unmapped successfully.", output);
            Assert.Equal(Path.Combine(root, "shares", "chnsvr", "BGL"), new FileInfo(z).LinkTarget);
        }

        [Fact]
        public void Others_asks_for_credentials_and_maps_nothing()
        {
            string root = Folder();
            string output = Run("3\nme@welnorio.example\nsecret\nq", Path.Combine(root, "shares"), Path.Combine(root, "drives"));
            Assert.Contains("Please enter your domain password", output);
            // Nothing typed after the password prompt may be echoed back.
            Assert.DoesNotContain("secret", output.Substring(output.IndexOf("Please enter your domain password")));
            Assert.Contains("All Drives have been mapped. Thank you.", output);
            // Others maps nothing, so drives stays empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "drives")));
        }
    }
}
