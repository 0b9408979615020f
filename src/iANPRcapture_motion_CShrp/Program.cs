/*
 * Reads frames from a camera or a video file through the OpenCV C API and passes each frame to a
 * native plate-recognition capture engine. It draws the plates found in the frame, the plate track
 * the engine keeps in memory and two horizontal lines onto the frame. It then shows a 640x480 copy
 * and writes the full-size frame to an MJPG file. The engine, the images and the writer are
 * created on the first frame, because their sizes come from that frame. Within each frame,
 * AddFrameToiANPRCapture and then GetNumbersInMemory fill the same Texts buffers, so the first
 * call's strings are printed and drawn before the second call overwrites them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using opencvDeps;

namespace iANPRcapture_motion_CShrp
{
    class Program
    {
        /// <summary>
        /// Passed by value to CreateiANPRCapture with the default sequential layout, so field order
        /// and types must match what the native library expects. Main sets only four fields and
        /// leaves the rest zero.
        /// </summary>
        public struct ANPR_OPTIONS
        {
            public byte sign1;
            public byte sign2;
            public byte sign3;
            public int min_plate_size;
            public int max_plate_size;
            public int Detect_Mode;
            public int max_text_size;
            public int type_number;
            public int flags;
            public IntPtr custom;
            public IntPtr vers;
            public double alpha;
            public double beta;
            public double gamma;
            public int max_threads;
        };

        /// <summary>
        /// Type numbers for which the engine gets the colour frame instead of the gray copy; see
        /// the call in the frame loop.
        /// </summary>
        static public int[] anprFullTypes = { 4, 7, 9, 310, 311, 911 };

        const string keyFile = "lic.key";
        const string outputFile = "result.avi";
        const string windowName = "Plates";

        /// <summary>
        /// These imports give no CallingConvention, so they use the platform default, unlike the
        /// Cdecl OpenCV imports.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern IntPtr CreateiANPRCapture(int max_frames, ANPR_OPTIONS Options, CvRect Rect);

        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern void ReleaseiANPRCapture(ref IntPtr Capture);

        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int CreateMemoryForiANPRCapture(IntPtr Capture, int min_frames_with_plate, int frames_without_plate, int max_plates_in_mem);

        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int CreateLineIntersection(IntPtr Capture, CvPoint p1a, CvPoint p2a, CvPoint p1b, CvPoint p2b);

        /// <summary>
        /// AllNumber goes in as the capacity of Rects and Texts and comes back as the number of
        /// plates found in this frame.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int AddFrameToiANPRCapture(IntPtr Capture, IntPtr Image, ref int AllNumber, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] CvRect[] Rects, IntPtr Texts);

        /// <summary>
        /// As called from Main, Size_Texts is the byte length of each text buffer, and all_point
        /// goes in as the capacity of Points and comes back as the count filled.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int GetNumbersInMemory(IntPtr Capture, ref int AllNumber, IntPtr Texts, int Size_Texts, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] CvPoint[] Points, ref int all_point);

        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern void LicenseCapture(sbyte[] key);

        private static void printHelp(string fullName)
        {
            Console.Write("Use: {0} <type_number> <path to video file>\n\n", fullName);
            Console.WriteLine("type_number: 7 for Russian, 104 for Kazakhstan, 203 for Turkmenistan, 300 for Belarus vehicle registration plates");
            Console.WriteLine("For more type_numbers please refer to iANPR SDK documentation\n");
            Console.Write("Example: {0} 7 C:\\test.avi - recognition of russian vehicle registration plates from file test.avi\n", fullName);
            Console.Write("Example: {0} 104 - recognition of kazakh vehicle registration plates from webcam\n", fullName);
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Run with --help to see how to use the program");
                return 1;
            }
            if (args[0] == "/?" || args[0] == "--help")
            {
                printHelp(AppDomain.CurrentDomain.FriendlyName);
                return 0;
            }
            // Throws FormatException if the first argument is not an integer.
            int type_number = Convert.ToInt32(args[0]);
            // With one argument camera 0 is opened, and with two or more the second argument is
            // the file path; any further arguments are ignored.
            IntPtr capture = args.Length == 1 ? OCV.cvCaptureFromCAM(0) : OCV.cvCaptureFromFile(args[1]);
            if (capture == IntPtr.Zero)
            {
                Console.WriteLine("Can't load file or camera");
                return 1;
            }

            ANPR_OPTIONS Options = new ANPR_OPTIONS();
            Options.min_plate_size = 500;
            Options.max_plate_size = 50000;
            Options.max_text_size = 20;
            Options.type_number = type_number;

            // With no key file, a one-element array is passed.
            sbyte[] key = new sbyte[1];
            if (File.Exists(keyFile))
            {
                byte[] bytes = File.ReadAllBytes(keyFile);
                // One byte longer than the file, so the last element stays zero and terminates the
                // key for the native side.
                key = new sbyte[bytes.Length + 1];
                Buffer.BlockCopy(bytes, 0, key, 0, bytes.Length);
            }
            else
                Console.WriteLine("Warning: no licence key file {0} in the working directory", keyFile);
            LicenseCapture(key);

            const int maxPlates = 100;
            CvRect[] Rects = new CvRect[maxPlates];
            CvPoint[] Points = new CvPoint[1000];
            // A native array of maxPlates pointers, each pointing to its own max_text_size (20)
            // byte buffer. The engine writes plate strings into these buffers, and all of them are
            // freed after the loop.
            IntPtr Texts = Marshal.AllocHGlobal(IntPtr.Size * maxPlates);
            for (int j = 0; j < maxPlates; j++)
                Marshal.WriteIntPtr(Texts, j * IntPtr.Size, Marshal.AllocHGlobal(Options.max_text_size));
            CvFont font = new CvFont();
            OCV.cvInitFont(ref font, 0, 1.0, 1.0, 0, 2);
            CvPoint p1a = new CvPoint(), p2a = new CvPoint(), p1b = new CvPoint(), p2b = new CvPoint();
            IntPtr anprCapture = IntPtr.Zero, gray = IntPtr.Zero, shown = IntPtr.Zero, writer = IntPtr.Zero, frame;
            // For example, type 7 is in the list, so the colour frame is used, while 104 is not,
            // so the gray image is used.
            bool fullType = Array.IndexOf(anprFullTypes, type_number) >= 0;

            for (int frameNumber = 0; (frame = OCV.cvQueryFrame(capture)) != IntPtr.Zero; frameNumber++)
            {
                if (frameNumber == 0)
                {
                    IplImage image = Marshal.PtrToStructure<IplImage>(frame);
                    CvSize size = OCV.cvSize(image.width, image.height);
                    gray = OCV.cvCreateImage(size, 8, 1);
                    OCV.cvZero(gray);
                    shown = OCV.cvCreateImage(OCV.cvSize(640, 480), 8, 3);
                    // Buffers one frame and searches the whole frame, since the rectangle spans
                    // its full width and height.
                    anprCapture = CreateiANPRCapture(1, Options, OCV.cvRect(0, 0, image.width, image.height));
                    // Remembers plates seen in at least 5 frames, forgets them after 10 frames
                    // without a plate, and keeps at most maxPlates, matching the size of Texts.
                    CreateMemoryForiANPRCapture(anprCapture, 5, 10, maxPlates);
                    // The two lines sit at one third and two thirds of the height; for a
                    // 720-pixel-high frame these are y=240 and y=480.
                    p1a = OCV.cvPoint(0, image.height / 3);
                    p2a = OCV.cvPoint(image.width, image.height / 3);
                    p1b = OCV.cvPoint(0, image.height * 2 / 3);
                    p2b = OCV.cvPoint(image.width, image.height * 2 / 3);
                    CreateLineIntersection(anprCapture, p1a, p2a, p1b, p2b);
                    // CV_FOURCC packs the four characters little-endian into one int, so 'M' lands
                    // in the lowest byte. The file is written at 25 fps at the source size.
                    writer = OCV.cvCreateVideoWriter(outputFile, OCV.CV_FOURCC((sbyte)'M', (sbyte)'J', (sbyte)'P', (sbyte)'G'), 25, size);
                }
                // Refreshes the single-channel gray copy on every frame, even when the colour
                // frame is the one given to the engine.
                OCV.cvCvtColor(frame, gray, 6);
                // Reset on every frame because the previous call replaced the capacity with a
                // count.
                int AllNumber = maxPlates;
                int res = AddFrameToiANPRCapture(anprCapture, fullType ? frame : gray, ref AllNumber, Rects, Texts);
                Console.Write("{0} frame {1}: {2} plates", res, frameNumber, AllNumber);
                for (int j = 0; j < AllNumber; j++)
                {
                    string plate = text(Texts, j);
                    Console.Write(" {0}", plate);
                    OCV.cvRectangle(frame, OCV.cvPoint(Rects[j].x, Rects[j].y), OCV.cvPoint(Rects[j].x + Rects[j].width, Rects[j].y + Rects[j].height), OCV.CV_RGB(255, 0, 0), 2);
                    // Places the plate text 5 pixels above the top edge of its red rectangle.
                    OCV.cvPutText(frame, plate, OCV.cvPoint(Rects[j].x, Rects[j].y - 5), ref font, OCV.CV_RGB(0, 255, 0));
                }
                Console.WriteLine();

                // Reset again, because AddFrameToiANPRCapture overwrote it with this frame's plate
                // count.
                AllNumber = maxPlates;
                int all_point = Points.Length;
                GetNumbersInMemory(anprCapture, ref AllNumber, Texts, Options.max_text_size, Points, ref all_point);
                for (int j = 0; j < AllNumber; j++)
                    Console.WriteLine("Plate in memory: {0}", text(Texts, j));
                // Draws the stored track as yellow dots joined by lines, then labels its last
                // point with the first text in memory.
                if (AllNumber > 0 && all_point > 0)
                {
                    for (int j = 0; j < all_point; j++)
                    {
                        OCV.cvCircle(frame, Points[j], 3, OCV.CV_RGB(255, 255, 0), -1);
                        if (j > 0)
                            OCV.cvLine(frame, Points[j - 1], Points[j], OCV.CV_RGB(255, 255, 0), 2);
                    }
                    CvSize[] text_size = new CvSize[1];
                    int[] baseline = new int[1];
                    // Takes the raw native pointer to the first buffer rather than a managed
                    // string.
                    OCV.cvGetTextSize(Marshal.ReadIntPtr(Texts, 0), ref font, text_size, baseline);
                    CvPoint last = Points[all_point - 1];
                    // Thickness -1 fills the box. The box runs upward from the last point by the
                    // text height plus the baseline, giving a white background for the black text.
                    OCV.cvRectangle(frame, last, OCV.cvPoint(last.x + text_size[0].width, last.y - text_size[0].height - baseline[0]), OCV.CV_RGB(255, 255, 255), -1);
                    OCV.cvPutText(frame, text(Texts, 0), OCV.cvPoint(last.x, last.y - baseline[0]), ref font, OCV.CV_RGB(0, 0, 0));
                }

                OCV.cvLine(frame, p1a, p2a, OCV.CV_RGB(0, 0, 255), 2);
                OCV.cvLine(frame, p1b, p2b, OCV.CV_RGB(0, 0, 255), 2);
                // Only the preview is scaled to 640x480; the writer still gets the full-size
                // annotated frame.
                OCV.cvResize(frame, shown);
                OCV.cvShowImage(windowName, shown);
                OCV.cvWriteFrame(writer, frame);
                // cvWaitKey also lets the window repaint; key code 27 (Esc) ends the loop early.
                if (OCV.cvWaitKey(1) == 27)
                    break;
            }

            ReleaseiANPRCapture(ref anprCapture);
            OCV.cvReleaseCapture(ref capture);
            OCV.cvReleaseVideoWriter(ref writer);
            OCV.cvReleaseImage(ref gray);
            OCV.cvReleaseImage(ref shown);
            OCV.cvDestroyWindow(windowName);
            // Each buffer is freed before the pointer array, because their addresses are read from
            // that array.
            for (int j = 0; j < maxPlates; j++)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(Texts, j * IntPtr.Size));
            Marshal.FreeHGlobal(Texts);
            return 0;
        }

        /// <summary>
        /// The j-th of the engine's text buffers, an array of pointers to null-terminated strings.
        /// </summary>
        static string text(IntPtr Texts, int j)
        {
            // Reads the pointer at byte offset j*IntPtr.Size (j=2 on a 32-bit process reads offset
            // 8) and copies the ANSI string up to its terminating zero.
            return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(Texts, j * IntPtr.Size));
        }

    }
}
