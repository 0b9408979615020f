using System;
using System.Runtime.InteropServices;

namespace opencvDeps
{
    /// <summary>
    /// Layouts in this file mirror OpenCV's C structs field for field, because they cross the
    /// native boundary by value or by pointer.
    /// </summary>
    public struct CvPoint
    {
        public int x;
        public int y;
    };

    public struct CvSize
    {
        public int width;
        public int height;
    };

    public struct CvRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    };

    /// <summary>
    /// Filled in by cvInitFont through a ref parameter, so every field's size and order must match
    /// the native font struct.
    /// </summary>
    public struct CvFont
    {
        public IntPtr nameFont;
        public CvScalar color;     /*Color of text*/
        public int font_face;       /* Font name identifier. Only a subset of Hershey fonts *http://sources.isc.org/utils/misc/hershey-font.txt* are supported now */
        public IntPtr ascii;      /* Pointer to the characters */
        public IntPtr greek;      /* Pointer to the characters */
        public IntPtr cyrillic;   /* Pointer to the characters */
        public float hscale, vscale;    /* Horizontal and vertical scale */
        public float shear;      /* Slope coefficient: 0 - normal, >0 - italic */
        public int thickness;      /* Letters thickness */
        public float dx;        /* Horizontal interval between letters */
        public int line_type;   /* Letters type: 8 - 8 connected 1 – 4 connected AA – antialiased*/
    };


    /// <summary>
    /// Four doubles, matching OpenCV's fixed four-element scalar; the names are shifted by one from
    /// the val0..val3 parameters of cvScalar.
    /// </summary>
    public struct CvScalar
    {
        public double val1;
        public double val2;
        public double val3;
        public double val4;
    };


    /// <summary>
    /// Private fields are kept so the offsets of the public ones (width, height, imageData) line up
    /// with the native header; removing one would misread every field after it.
    /// </summary>
    public struct IplImage
    {
        int nSize;             /* sizeof(IplImage) */
        int ID;                /* version (=0)*/
        int nChannels;     /* Most of OpenCV functions support 1,2,3 or 4 channels */
        int alphaChannel;      /* Ignored by OpenCV */
        int depth;         /* Pixel depth in bits: IPL_DEPTH_8U, IPL_DEPTH_8S, IPL_DEPTH_16S,
                          IPL_DEPTH_32S, IPL_DEPTH_32F and IPL_DEPTH_64F are supported.  */
        sbyte colorModel1, colorModel2, colorModel3, colorModel4; /* Ignored by OpenCV */
        sbyte channelSeq1, channelSeq2, channelSeq3, channelSeq4; /* ditto */
        public int dataOrder;      /* 0 - interleaved color channels, 1 - separate color channels.
                          cvCreateImage can only create interleaved images */
        public int origin;         /* 0 - top-left origin,
                          1 - bottom-left origin (Windows bitmaps style).  */
        int align;             /* Alignment of image rows (4 or 8).
                          OpenCV ignores it and uses widthStep instead.    */
        public int width;          /* Image width in pixels.                           */
        public int height;         /* Image height in pixels.                          */
        IntPtr roi;              /* Image ROI. If NULL, the whole image is selected. */
        IntPtr maskROI;          /* Must be NULL. */
        IntPtr imageId;          /* "           " */
        IntPtr tileInfo;         /* "           " */
        int imageSize;         /* Image data size in bytes (==image->height*image->widthStep
                               in case of interleaved data)*/
        public IntPtr imageData;       /* Pointer to aligned image data. */
        int widthStep;         /* Size of aligned image row in bytes. */
        /// <summary>
        /// Four ints stand in for a four-element array, preserving the native size.
        /// </summary>
        int BorderMode1, BorderMode2, BorderMode3, BorderMode4; /* Ignored by OpenCV. */
        int BorderConst1, BorderConst2, BorderConst3, BorderConst4; /* Ditto. */
        public IntPtr imageDataOrigin; /* Pointer to very origin of image data
                                 (not necessarily aligned) -
                                 it is needed for correct image deallocation */
    };


    /// <summary>
    /// All three library names point at the same combined DLL, so core, GUI and image-processing
    /// imports resolve to one module.
    /// </summary>
    public static class OCV
    {
        const string opencvCoreName = "opencv_world340.dll";
        const string opencvHighGUIName = "opencv_world340.dll";
        const string opencvImgProcName = "opencv_world340.dll";

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern CvSize cvGetSize(IntPtr arr);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvSetZero(IntPtr arr);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvInitFont(ref CvFont font, int font_face, double hscale, double vscale, double shear = 0, int thickness = 1, int line_type = 8);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvPutText(IntPtr img, string text, CvPoint org, ref CvFont font, CvScalar color);

        /// <summary>
        /// The caller passes one-element arrays so the native code can write the size and baseline
        /// back.
        /// </summary>
        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvGetTextSize(IntPtr text_string, ref CvFont font, [In, Out] CvSize[] text_size, int[] baseline);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvRectangle(IntPtr img, CvPoint pt1, CvPoint pt2, CvScalar color, int thickness = 1, int line_type = 8, int shift = 0);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvLine(IntPtr img, CvPoint pt1, CvPoint pt2, CvScalar color, int thickness = 1, int line_type = 8, int shift = 0);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvCircle(IntPtr img, CvPoint center, int radius, CvScalar color, int thickness = 1, int line_type = 8, int shift = 0);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cvCreateImage(CvSize size, int depth, int channels);

        /// <summary>
        /// Takes the pointer by reference so OpenCV can null the caller's handle after freeing it.
        /// </summary>
        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvReleaseImage(ref IntPtr image);

        [DllImport(opencvCoreName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cvQueryFrame(IntPtr capture);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvShowImage(string name, IntPtr image);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cvWaitKey(int delay = 0);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvDestroyWindow(string name);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cvCreateCameraCapture(int index);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cvCreateFileCapture(string fileName);

        /// <summary>
        /// Takes the capture by reference so it can be cleared after release.
        /// </summary>
        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvReleaseCapture(ref IntPtr capture);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cvCreateVideoWriter(string filename, int fourcc, double fps, CvSize frame_size, int is_color = 1);

        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cvWriteFrame(IntPtr writer, IntPtr image);

        /// <summary>
        /// Takes the writer by reference so it can be cleared after release.
        /// </summary>
        [DllImport(opencvHighGUIName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvReleaseVideoWriter(ref IntPtr writer);



        [DllImport(opencvImgProcName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvCvtColor(IntPtr src, IntPtr dst, int code);


        /// <summary>
        /// An interpolation value of 1 selects linear interpolation.
        /// </summary>
        [DllImport(opencvImgProcName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cvResize(IntPtr src, IntPtr dst, int interpolation = 1);

        // -----------------Simple Functions------------------

        public static IntPtr cvCaptureFromCAM(int index)
        {
            return OCV.cvCreateCameraCapture(index);
        }

        public static IntPtr cvCaptureFromFile(string fileName)
        {
            return OCV.cvCreateFileCapture(fileName);
        }

        public static void cvZero(IntPtr arr)
        {
            OCV.cvSetZero(arr);
        }

        /// <summary>
        /// OpenCV stores colours in blue-green-red order, so the arguments are reversed;
        /// CV_RGB(255, 0, 0) gives val1 = 0 and val3 = 255.
        /// </summary>
        public static CvScalar CV_RGB(double r, double g, double b)
        {
            return OCV.cvScalar(b, g, r);
        }

        /// <summary>
        /// Packs four characters little-endian, first character in the lowest byte. Masking with
        /// 255 stops a negative sbyte from sign-extending into the higher bytes; for example c1 =
        /// 'X' (88) and c2 = 'V' (86) contribute 88 + 86*256 = 22104.
        /// </summary>
        public static int CV_FOURCC(sbyte c1, sbyte c2, sbyte c3, sbyte c4)
        {
            return (c1 & 255) + ((c2 & 255) << 8) + ((c3 & 255) << 16) + ((c4 & 255) << 24);
        }

        public static CvSize cvSize(int width, int height)
        {
            // The plain local struct is definitely assigned once both fields are set, so no
            // constructor is needed.
            CvSize s;
            s.width = width;
            s.height = height;
            return s;
        }

        public static CvRect cvRect(int x, int y, int width, int height)
        {
            CvRect s;
            s.x = x;
            s.y = y;
            s.width = width;
            s.height = height;
            return s;
        }

        public static CvPoint cvPoint(int x, int y)
        {
            CvPoint s;
            s.x = x;
            s.y = y;
            return s;
        }

        /// <summary>
        /// Unset channels default to 0, so cvScalar(255) gives a single-channel value with the
        /// other three zeroed.
        /// </summary>
        public static CvScalar cvScalar(double val0, double val1 = 0, double val2 = 0, double val3 = 0)
        {
            CvScalar s;
            s.val1 = val0;
            s.val2 = val1;
            s.val3 = val2;
            s.val4 = val3;
            return s;
        }
    };
}
