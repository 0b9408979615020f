// Stand-in for the plate-recognition engine that Program.cs imports, built under the file name that
// its DllImport attributes give. It is no rebuild of that engine: it finds light regions wider than
// tall, reads them with Tesseract, follows each plate from frame to frame, and reports from its
// memory the plates seen long enough that crossed both control lines. It accepts no licence key.
#include <algorithm>
#include <cstring>
#include <map>
#include <string>
#include <vector>
#include <opencv2/core/core_c.h>
#include <opencv2/imgproc.hpp>
#include <tesseract/baseapi.h>

// Program.ANPR_OPTIONS, field for field.
struct Options
{
    unsigned char sign1, sign2, sign3;
    int min_plate_size, max_plate_size, Detect_Mode, max_text_size, type_number, flags;
    void *custom, *vers;
    double alpha, beta, gamma;
    int max_threads;
};

struct Plate
{
    std::map<std::string, int> readings;
    std::vector<cv::Point> trajectory;
    int last;
};

struct Engine
{
    Options options;
    cv::Rect rect;
    int frame = 0;
    bool memory = false;
    int min_frames_with_plate, frames_without_plate, max_plates_in_mem;
    std::vector<cv::Point> lines; // p1a, p2a, p1b, p2b
    std::vector<Plate> plates, reported;
    tesseract::TessBaseAPI ocr;
};

static void copyText(char* to, const std::string& text, int size)
{
    if (size <= 0)
        return;
    strncpy(to, text.c_str(), size - 1);
    to[size - 1] = 0;
}

// Whether the path has points on both sides of the line through p1 and p2.
static bool crossed(const std::vector<cv::Point>& path, cv::Point p1, cv::Point p2)
{
    bool before = false, after = false;
    for (const cv::Point& p : path)
    {
        long side = (long)(p2.x - p1.x) * (p.y - p1.y) - (long)(p2.y - p1.y) * (p.x - p1.x);
        before |= side < 0;
        after |= side > 0;
    }
    return before && after;
}

// Joins the reading to the plate whose last centre lies nearest, within the box's size, or starts one.
static void track(Engine* e, const std::string& text, cv::Rect box)
{
    cv::Point centre = (box.tl() + box.br()) / 2;
    Plate* nearest = nullptr;
    double best = std::max(box.width, box.height);
    for (Plate& p : e->plates)
    {
        double distance = cv::norm(p.trajectory.back() - centre);
        if (distance <= best)
        {
            best = distance;
            nearest = &p;
        }
    }
    if (!nearest)
    {
        e->plates.emplace_back();
        nearest = &e->plates.back();
    }
    nearest->readings[text]++;
    nearest->trajectory.push_back(centre);
    nearest->last = e->frame;
}

// Closes the plates not seen for frames_without_plate frames, keeping those that qualify as reported.
static void closePlates(Engine* e)
{
    for (size_t i = 0; i < e->plates.size();)
    {
        Plate& p = e->plates[i];
        if (e->frame - p.last < e->frames_without_plate)
        {
            i++;
            continue;
        }
        bool lines = e->lines.empty() || (crossed(p.trajectory, e->lines[0], e->lines[1]) && crossed(p.trajectory, e->lines[2], e->lines[3]));
        if (lines && (int)p.trajectory.size() >= e->min_frames_with_plate)
            e->reported.push_back(p);
        e->plates.erase(e->plates.begin() + i);
    }
    if ((int)e->plates.size() > e->max_plates_in_mem)
        e->plates.erase(e->plates.begin(), e->plates.end() - e->max_plates_in_mem);
}

extern "C" {

Engine* CreateiANPRCapture(int max_frames, Options options, CvRect rect)
{
    Engine* e = new Engine;
    e->options = options;
    e->rect = cv::Rect(rect.x, rect.y, rect.width, rect.height);
    if (e->ocr.Init(nullptr, "eng") != 0)
    {
        delete e;
        return nullptr;
    }
    e->ocr.SetPageSegMode(tesseract::PSM_SINGLE_LINE);
    e->ocr.SetVariable("tessedit_char_whitelist", "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ");
    return e;
}

void ReleaseiANPRCapture(Engine** e)
{
    if (!e)
        return;
    delete *e;
    *e = nullptr;
}

int CreateMemoryForiANPRCapture(Engine* e, int min_frames_with_plate, int frames_without_plate, int max_plates_in_mem)
{
    if (!e)
        return 1;
    e->memory = true;
    e->min_frames_with_plate = min_frames_with_plate;
    e->frames_without_plate = frames_without_plate;
    e->max_plates_in_mem = max_plates_in_mem;
    return 0;
}

int CreateLineIntersection(Engine* e, CvPoint p1a, CvPoint p2a, CvPoint p1b, CvPoint p2b)
{
    if (!e)
        return 1;
    e->lines = { cv::Point(p1a.x, p1a.y), cv::Point(p2a.x, p2a.y), cv::Point(p1b.x, p1b.y), cv::Point(p2b.x, p2b.y) };
    return 0;
}

int AddFrameToiANPRCapture(Engine* e, IplImage* image, int* all_number, CvRect* rects, char** texts)
{
    if (!e || !image || image->depth != IPL_DEPTH_8U || (image->nChannels != 1 && image->nChannels != 3))
    {
        *all_number = 0;
        return 1;
    }
    cv::Mat grey = cv::cvarrToMat(image), binary;
    if (grey.channels() == 3)
        cv::cvtColor(grey, grey, cv::COLOR_BGR2GRAY);
    cv::Rect roi = e->rect & cv::Rect(0, 0, grey.cols, grey.rows);
    cv::threshold(grey(roi), binary, 0, 255, cv::THRESH_BINARY | cv::THRESH_OTSU);
    std::vector<std::vector<cv::Point>> contours;
    cv::findContours(binary, contours, cv::RETR_EXTERNAL, cv::CHAIN_APPROX_SIMPLE);
    int found = 0;
    for (size_t i = 0; i < contours.size() && found < *all_number; i++)
    {
        cv::Rect box = cv::boundingRect(contours[i]) + roi.tl();
        if (box.width <= box.height || box.area() < e->options.min_plate_size || box.area() > e->options.max_plate_size)
            continue;
        cv::Mat plate = grey(box).clone();
        e->ocr.SetImage(plate.data, plate.cols, plate.rows, 1, (int)plate.step);
        char* reading = e->ocr.GetUTF8Text();
        std::string text;
        for (char* c = reading; c && *c; c++)
            if (isalnum((unsigned char)*c))
                text += *c;
        delete[] reading;
        if (text.size() < 4)
            continue;
        copyText(texts[found], text, e->options.max_text_size);
        rects[found++] = cvRect(box.x, box.y, box.width, box.height);
        track(e, text, box);
    }
    *all_number = found;
    if (e->memory)
        closePlates(e);
    e->frame++;
    return 0;
}

int GetNumbersInMemory(Engine* e, int* all_number, char** texts, int size_texts, CvPoint* points, int* all_point)
{
    if (!e)
    {
        *all_number = *all_point = 0;
        return 1;
    }
    int n = std::min(*all_number, (int)e->reported.size()), written = 0;
    for (int i = 0; i < n; i++)
    {
        auto& readings = e->reported[i].readings;
        auto most = std::max_element(readings.begin(), readings.end(), [](auto& a, auto& b) { return a.second < b.second; });
        copyText(texts[i], most->first, size_texts);
    }
    for (; n > 0 && written < *all_point && written < (int)e->reported[0].trajectory.size(); written++)
        points[written] = cvPoint(e->reported[0].trajectory[written].x, e->reported[0].trajectory[written].y);
    e->reported.erase(e->reported.begin(), e->reported.begin() + n);
    *all_number = n;
    *all_point = written;
    return 0;
}

// The stand-in accepts no key: none unlocks anything, and nothing here depends on one.
void LicenseCapture(const signed char* key)
{
}

}
