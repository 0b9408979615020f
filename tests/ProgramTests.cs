using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ProgramTests
{
    public class ProgramTests
    {
        /// <summary>Runs the built program as a user does and returns its exit code and output.</summary>
        static (int code, string output) Run(string args, string camera = null)
        {
            var start = new ProcessStartInfo("dotnet", "iANPRcapture_motion_CShrp.dll " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            if (camera != null)
                start.Environment["CAMERA_STANDIN"] = camera;
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var (code, output) = Run("--help");
            Assert.Equal(0, code);
            Assert.Contains("Use: iANPRcapture_motion_CShrp <type_number> <path to video file>", output);
        }

        [Fact]
        public void NoArgumentOrMissingFileFails()
        {
            var (code, output) = Run("");
            Assert.NotEqual(0, code);
            Assert.Contains("--help", output);
            (code, output) = Run("7 no-such-file.avi");
            Assert.NotEqual(0, code);
            Assert.Contains("Can't load file or camera", output);
        }
    }
}
