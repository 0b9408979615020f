using System;
using opencvDeps;

namespace iANPRcapture_motion_CShrp
{
    class Program
    {
        /// <summary>
        /// Field order and types must match the native options struct exactly, since it is passed
        /// by value to CreateiANPRCapture; reordering or resizing a field shifts every later field.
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
        /// Type numbers used without a region suffix; 7 is also the Russian type listed in the help
        /// text.
        /// </summary>
        static public int[] anprFullTypes = { 4, 7, 9, 310, 311, 911 };

        /// <summary>
        /// No CallingConvention is given, so these imports use the platform default (StdCall),
        /// unlike the OpenCV imports, which are declared Cdecl.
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
        /// Rects is marshalled in and out so the engine can fill the caller's array; it must be
        /// allocated large enough for the plates the engine may report.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int AddFrameToiANPRCapture(IntPtr Capture, IntPtr Image, ref int AllNumber, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] CvRect[] Rects, IntPtr Texts);

        /// <summary>
        /// Size_Texts gives the capacity of the Texts buffer, and all_point is passed by reference
        /// so the engine can report how many Points it wrote.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern int GetNumbersInMemory(IntPtr Capture, ref int AllNumber, IntPtr Texts, int Size_Texts, [System.Runtime.InteropServices.Out] [System.Runtime.InteropServices.In] CvPoint[] Points, ref int all_point);

        [System.Runtime.InteropServices.DllImport("iANPRcapture_vc14_x86.dll")]
        public static extern void LicenseCapture(sbyte[] key);

        /// <summary>
        /// The usage text shows the video path as optional; without it the webcam example applies.
        /// </summary>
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
            int type_number = Convert.ToInt32(args[0]);
            IntPtr capture = args.Length == 1 ? OCV.cvCaptureFromCAM(0) : OCV.cvCaptureFromFile(args[1]);
            if (capture == IntPtr.Zero)
            {
                Console.WriteLine("Can't load file or camera");
                return 1;
            }
            OCV.cvReleaseCapture(ref capture);
            return 0;
        }

    }
}
