/*
 * Runs the built program as a separate dotnet process and checks its exit code and standard
 * output. MakeVideo writes a synthetic plate video into the output folder, which Run hands to the
 * program either as a file argument or through an environment variable. In the file job the plate
 * must be reported, remembered exactly once, and a non-empty result.avi written. One test calls
 * the OpenCV text-size binding directly, and two cover usage and failure messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using opencvDeps;
using Xunit;

namespace ProgramTests
{
    public class ProgramTests
    {
        /// <summary>Runs the built program as a user does and returns its exit code and output.</summary>
        static (int code, string output) Run(string args, string camera = null)
        {
            // The working directory is the test output folder, so the relative dll name and the
            // videos written there resolve.
            var start = new ProcessStartInfo("dotnet", "iANPRcapture_motion_CShrp.dll " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            if (camera != null)
                start.Environment["CAMERA_STANDIN"] = camera;
            using var process = Process.Start(start);
            // Reading all output before waiting keeps a full pipe buffer from blocking the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        const string Plate = "KX4527";

        /// <summary>
        /// Writes a video of a light plate with dark text moving down across the program's control
        /// lines, then frames without it, and returns its path.
        /// </summary>
        static string MakeVideo()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "plate.avi");
            // Writes 25 frames per second at 640x480, matching the three-channel 8-bit image
            // created next.
            IntPtr writer = OCV.cvCreateVideoWriter(path, OCV.CV_FOURCC((sbyte)'M', (sbyte)'J', (sbyte)'P', (sbyte)'G'), 25, OCV.cvSize(640, 480));
            IntPtr image = OCV.cvCreateImage(OCV.cvSize(640, 480), 8, 3);
            CvFont font = new CvFont();
            OCV.cvInitFont(ref font, 0, 1.6, 1.6, 0, 4);
            for (int i = 0; i < 60; i++)
            {
                OCV.cvZero(image);
                // The plate moves 9 pixels down per frame; at i=44, the last plate frame, y is 406
                // and the rectangle bottom is 476, still inside 480 rows.
                int y = 10 + 9 * i;
                // Frames 45 to 59, fifteen in all, are left black.
                if (i < 45)
                {
                    OCV.cvRectangle(image, OCV.cvPoint(180, y), OCV.cvPoint(460, y + 70), OCV.CV_RGB(255, 255, 255), -1);
                    OCV.cvPutText(image, Plate, OCV.cvPoint(195, y + 55), ref font, OCV.CV_RGB(0, 0, 0));
                }
                OCV.cvWriteFrame(writer, image);
            }
            OCV.cvReleaseImage(ref image);
            // Releasing the writer closes the file before the program reads it.
            OCV.cvReleaseVideoWriter(ref writer);
            return path;
        }

        [Fact]
        public void FileJobReadsPlateRemembersItOnceAndWritesVideo()
        {
            string video = MakeVideo(), result = Path.Combine(AppContext.BaseDirectory, "result.avi");
            // Deleting first means the size check below can only pass if this run wrote the file.
            File.Delete(result);
            var (code, output) = Run("7 " + video);
            Assert.Equal(0, code);
            Assert.Contains("plates " + Plate, output);
            // Exactly one matching line is required, so a repeated plate report fails.
            Assert.Single(output.Split('\n'), line => line.Trim() == "Plate in memory: " + Plate);
            Assert.True(new FileInfo(result).Length > 0);
        }

        [Fact]
        public void CameraJobReadsPlateFromGreyFrames()
        {
            var (code, output) = Run("104", MakeVideo());
            Assert.Equal(0, code);
            Assert.Contains("plates " + Plate, output);
        }

        [Fact]
        public void TextSizeIsWrittenBack()
        {
            CvFont font = new CvFont();
            OCV.cvInitFont(ref font, 0, 1.0, 1.0);
            CvSize[] size = new CvSize[1];
            IntPtr text = Marshal.StringToHGlobalAnsi(Plate);
            // The one-element array receives the measured width and height.
            OCV.cvGetTextSize(text, ref font, size, new int[1]);
            Marshal.FreeHGlobal(text);
            Assert.True(size[0].width > 0 && size[0].height > 0);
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
            // An empty argument string is given.
            var (code, output) = Run("");
            Assert.NotEqual(0, code);
            Assert.Contains("--help", output);
            (code, output) = Run("7 no-such-file.avi");
            Assert.NotEqual(0, code);
            Assert.Contains("Can't load file or camera", output);
        }
    }
}
