// Replacement for OpenCV 3.4's combined library that ocv.cs imports, built as opencv_world340.dll.
// It is linked against Debian's OpenCV 4.6, so every C function that OCV imports resolves to the
// real OpenCV through it; only the legacy video functions, which 4.6 no longer serves, are defined
// here, handing on to cv::VideoCapture and cv::VideoWriter. The camera is a stand-in: when
// CAMERA_STANDIN names a video file, cvCreateCameraCapture opens that file in place of the device.
#include <cstdlib>
#include <opencv2/core/core_c.h>
#include <opencv2/videoio.hpp>

struct Capture
{
    cv::VideoCapture cap;
    cv::Mat frame;
    IplImage header;
};

static Capture* opened(Capture* c)
{
    if (c->cap.isOpened())
        return c;
    delete c;
    return 0;
}

extern "C" {

Capture* cvCreateFileCapture(const char* fileName)
{
    Capture* c = new Capture;
    c->cap.open(fileName);
    return opened(c);
}

Capture* cvCreateCameraCapture(int index)
{
    Capture* c = new Capture;
    const char* standIn = getenv("CAMERA_STANDIN");
    if (standIn)
        c->cap.open(standIn);
    else
        c->cap.open(index);
    return opened(c);
}

IplImage* cvQueryFrame(Capture* c)
{
    if (!c || !c->cap.read(c->frame))
        return 0;
    c->header = cvIplImage(c->frame);
    return &c->header;
}

void cvReleaseCapture(Capture** c)
{
    if (!c)
        return;
    delete *c;
    *c = 0;
}

cv::VideoWriter* cvCreateVideoWriter(const char* filename, int fourcc, double fps, CvSize frame_size, int is_color)
{
    cv::VideoWriter* w = new cv::VideoWriter(filename, fourcc, fps, cv::Size(frame_size.width, frame_size.height), is_color != 0);
    if (w->isOpened())
        return w;
    delete w;
    return 0;
}

int cvWriteFrame(cv::VideoWriter* writer, const IplImage* image)
{
    if (!writer || !image)
        return 0;
    writer->write(cv::cvarrToMat(image));
    return 1;
}

void cvReleaseVideoWriter(cv::VideoWriter** writer)
{
    if (!writer)
        return;
    delete *writer;
    *writer = 0;
}

}
