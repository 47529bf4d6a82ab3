/*
 * Stand-in for SolvotraTwainScan.dll, the scanner maker's TWAIN SDK DLL, which the agent calls
 * through src/Scanner/SolvotraTwainNative.cs. It exports only the functions that wrapper calls.
 *
 * The connected source and its feeder are a folder of page images, named by the environment
 * variable SCANNER_STUB_FEEDER_DIR. Each .bmp file there, in name order, is one sheet; it is
 * delivered as a packed DIB (the file without its 14-byte BITMAPFILEHEADER) through the
 * image-data callback, followed by result code 6 (TransferDone) through the result-code callback,
 * with the TWAIN states (0..6, as in SolvotraTwainState) reported through the
 * state-event callback. No folder: Open fails as an offline device (condition 23). No sheets:
 * Scan fails with no media (condition 29). StopScan stops the feeder between sheets. With the
 * feeder disabled only the first sheet is scanned, as from a flatbed. Sheets are passed on as they
 * are; under Mono (libgdiplus) the agent handles 24-bit BMPs for every page format, 8-bit and 1-bit
 * ones for all but TIFF, and no 32-bit ones with alpha, so make them with e.g.
 * `convert page.png -alpha off -type TrueColor sheet.bmp`. SCANNER_STUB_CLOSE_DELAY_MS makes Close
 * take that many milliseconds, as a driver that is slow to let the device go.
 *
 * Build (gives a shared object that Mono loads from beside the exe under the DLL's name):
 *   gcc -shared -fPIC -o SolvotraTwainScan.dll SolvotraTwainScan.c
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define FEEDER_DIR_VARIABLE "SCANNER_STUB_FEEDER_DIR"
#define CLOSE_DELAY_VARIABLE "SCANNER_STUB_CLOSE_DELAY_MS"
#define DEFAULT_SOURCE_NAME "SolvotraTwainScan Stub"

/* Result codes (SolvotraTwainResultCode) and condition codes used here. */
#define RC_SUCCESS 0
#define RC_FAILURE 1
#define RC_TRANSFER_DONE 6
#define CC_SUCCESS 0
#define CC_OPERATION_ERROR 5
#define CC_SEQUENCE_ERROR 11
#define CC_DEVICE_OFFLINE 23
#define CC_NO_MEDIA 29

typedef void (*ImageDataCallback)(void *data, int length);
typedef void (*ResultCodeCallback)(int resultCode, int conditionCode);
typedef void (*StateEventCallback)(int twainState);

static pthread_mutex_t g_log_lock = PTHREAD_MUTEX_INITIALIZER;
static FILE *g_log;

static volatile int g_state;
static volatile int g_condition;
static volatile int g_stop_requested;

static ImageDataCallback g_image_callback;
static ResultCodeCallback g_result_callback;
static StateEventCallback g_state_callback;

static int g_show_ui;
static int g_modal_ui;
static int g_thread_mode;
static unsigned short g_file_format;
static char g_file_name[4096];
static unsigned short g_feeder_enabled = 1;
static unsigned short g_duplex_enabled;
static unsigned short g_pixel_type = 2;
static unsigned int g_dpi = 300;
static void *g_parent_handle;
static char g_source_name[256];
static char g_source_name_read[256];

typedef struct
{
    char **paths;
    int count;
    int result;
} FeedRun;

static void log_line(const char *format, ...)
{
    if (g_log == NULL)
    {
        return;
    }

    pthread_mutex_lock(&g_log_lock);
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    struct tm local;
    localtime_r(&now.tv_sec, &local);
    fprintf(g_log, "%04d-%02d-%02d %02d:%02d:%02d.%03ld [%lu] ",
            local.tm_year + 1900, local.tm_mon + 1, local.tm_mday,
            local.tm_hour, local.tm_min, local.tm_sec, now.tv_nsec / 1000000L,
            (unsigned long)pthread_self());
    va_list arguments;
    va_start(arguments, format);
    vfprintf(g_log, format, arguments);
    va_end(arguments);
    fputc('\n', g_log);
    fflush(g_log);
    pthread_mutex_unlock(&g_log_lock);
}

static void set_state(int state)
{
    g_state = state;
    log_line("State -> %d", state);
    if (g_state_callback != NULL)
    {
        g_state_callback(state);
    }
}

static void report_result(int resultCode, int conditionCode)
{
    g_condition = conditionCode;
    log_line("ResultCode callback Result=%d Condition=%d", resultCode, conditionCode);
    if (g_result_callback != NULL)
    {
        g_result_callback(resultCode, conditionCode);
    }
}

static const char *feeder_dir(void)
{
    const char *dir = getenv(FEEDER_DIR_VARIABLE);
    if (dir == NULL || dir[0] == '\0')
    {
        return NULL;
    }

    struct stat info;
    return stat(dir, &info) == 0 && S_ISDIR(info.st_mode) ? dir : NULL;
}

static int compare_names(const void *left, const void *right)
{
    return strcmp(*(char *const *)left, *(char *const *)right);
}

/* The sheets in the feeder: the .bmp files of the folder, sorted by name. */
static int load_sheets(const char *dir, char ***pathsOut)
{
    *pathsOut = NULL;
    DIR *handle = opendir(dir);
    if (handle == NULL)
    {
        return -1;
    }

    char **names = NULL;
    int count = 0;
    struct dirent *entry;
    while ((entry = readdir(handle)) != NULL)
    {
        size_t length = strlen(entry->d_name);
        if (length <= 4 || strcasecmp(entry->d_name + length - 4, ".bmp") != 0)
        {
            continue;
        }

        names = realloc(names, sizeof(char *) * (count + 1));
        names[count++] = strdup(entry->d_name);
    }
    closedir(handle);

    qsort(names, count, sizeof(char *), compare_names);
    for (int index = 0; index < count; index++)
    {
        size_t size = strlen(dir) + strlen(names[index]) + 2;
        char *path = malloc(size);
        snprintf(path, size, "%s/%s", dir, names[index]);
        free(names[index]);
        names[index] = path;
    }

    *pathsOut = names;
    return count;
}

static void free_sheets(char **paths, int count)
{
    for (int index = 0; index < count; index++)
    {
        free(paths[index]);
    }
    free(paths);
}

static unsigned char *read_file(const char *path, long *sizeOut)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
    {
        return NULL;
    }

    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *bytes = size > 0 ? malloc(size) : NULL;
    if (bytes != NULL && fread(bytes, 1, size, file) != (size_t)size)
    {
        free(bytes);
        bytes = NULL;
    }
    fclose(file);
    *sizeOut = size;
    return bytes;
}

/* Feeds the sheets one by one; runs on the caller's thread or, in thread mode, on its own. */
static void *run_feeder(void *argument)
{
    FeedRun *run = argument;
    run->result = RC_SUCCESS;
    for (int index = 0; index < run->count; index++)
    {
        if (g_stop_requested)
        {
            log_line("Feeder stopped by StopScan before sheet %d of %d.", index + 1, run->count);
            break;
        }

        long size = 0;
        unsigned char *bytes = read_file(run->paths[index], &size);
        /* A sheet must be a BMP file: "BM", a 14-byte file header and at least a 40-byte
         * BITMAPINFOHEADER. */
        if (bytes == NULL || size < 14 + 40 || bytes[0] != 'B' || bytes[1] != 'M')
        {
            log_line("Sheet %d '%s' is not a readable BMP image (size %ld).", index + 1, run->paths[index], size);
            free(bytes);
            set_state(4);
            report_result(RC_FAILURE, CC_OPERATION_ERROR);
            run->result = RC_FAILURE;
            break;
        }

        set_state(5);
        log_line("ImageData callback Sheet=%d File='%s' DibLength=%ld", index + 1, run->paths[index], size - 14);
        if (g_image_callback != NULL)
        {
            g_image_callback(bytes + 14, (int)(size - 14));
        }
        free(bytes);
        set_state(6);
        report_result(RC_TRANSFER_DONE, CC_SUCCESS);
        /* End of transfer: back to TransferReady while sheets remain, else to SourceEnabled. */
        if (index + 1 < run->count && !g_stop_requested)
        {
            set_state(5);
        }
        else
        {
            set_state(4);
        }
    }

    return NULL;
}

int SetInitialize(const char *logDirectory, int enableLog)
{
    if (g_log != NULL)
    {
        log_line("SetInitialize called again; the log stays where it is.");
        return RC_SUCCESS;
    }

    if (enableLog && logDirectory != NULL && logDirectory[0] != '\0')
    {
        time_t now = time(NULL);
        struct tm local;
        localtime_r(&now, &local);
        char path[4096];
        snprintf(path, sizeof(path), "%s/SolvotraTwainScan_%04d%02d%02d.log",
                 logDirectory, local.tm_year + 1900, local.tm_mon + 1, local.tm_mday);
        g_log = fopen(path, "a");
        if (g_log == NULL)
        {
            return RC_FAILURE;
        }
    }

    log_line("SetInitialize LogDirectory='%s' EnableLog=%d FeederDir='%s'",
             logDirectory != NULL ? logDirectory : "", enableLog,
             getenv(FEEDER_DIR_VARIABLE) != NULL ? getenv(FEEDER_DIR_VARIABLE) : "");
    return RC_SUCCESS;
}

void SetImageDataCallbackFunc(ImageDataCallback callback)
{
    g_image_callback = callback;
    log_line("SetImageDataCallbackFunc %s", callback != NULL ? "set" : "cleared");
}

void SetResultCodeCallbackFunc(ResultCodeCallback callback)
{
    g_result_callback = callback;
    log_line("SetResultCodeCallbackFunc %s", callback != NULL ? "set" : "cleared");
}

void SetStateEventCallbackFunc(StateEventCallback callback)
{
    g_state_callback = callback;
    log_line("SetStateEventCallbackFunc %s", callback != NULL ? "set" : "cleared");
}

void SetParentHandle(void *handle)
{
    g_parent_handle = handle;
    log_line("SetParentHandle %p", handle);
}

int SetDataSourceName(const char *name)
{
    snprintf(g_source_name, sizeof(g_source_name), "%s", name != NULL ? name : "");
    log_line("SetDataSourceName '%s'", g_source_name);
    return 1;
}

/* The name of the selected source, or of the connected one; empty when none is connected. */
const char *GetDataSourceName(void)
{
    const char *name = g_source_name[0] != '\0' ? g_source_name : feeder_dir() != NULL ? DEFAULT_SOURCE_NAME : "";
    snprintf(g_source_name_read, sizeof(g_source_name_read), "%s", name);
    return g_source_name_read;
}

int SelectScanner(void)
{
    /* The only source there is, when its feeder folder is there. */
    if (feeder_dir() == NULL)
    {
        g_condition = CC_DEVICE_OFFLINE;
        log_line("SelectScanner: no source connected (%s not set or not a folder).", FEEDER_DIR_VARIABLE);
        return RC_FAILURE;
    }

    snprintf(g_source_name, sizeof(g_source_name), "%s", DEFAULT_SOURCE_NAME);
    g_condition = CC_SUCCESS;
    log_line("SelectScanner selected '%s'", g_source_name);
    return RC_SUCCESS;
}

int Open(void)
{
    log_line("Open State=%d", g_state);
    if (g_state >= 3)
    {
        return RC_SUCCESS;
    }

    if (g_state < 1)
    {
        set_state(1);
    }
    if (g_state < 2)
    {
        set_state(2);
    }

    const char *dir = feeder_dir();
    if (dir == NULL)
    {
        g_condition = CC_DEVICE_OFFLINE;
        log_line("Open failed: source offline (%s not set or not a folder). Condition=%d", FEEDER_DIR_VARIABLE, CC_DEVICE_OFFLINE);
        return RC_FAILURE;
    }

    g_condition = CC_SUCCESS;
    set_state(3);
    log_line("Open succeeded Source='%s' FeederDir='%s'", GetDataSourceName(), dir);
    return RC_SUCCESS;
}

int ShowSetupWindow(void)
{
    log_line("ShowSetupWindow: the stand-in has no setup window.");
    return RC_SUCCESS;
}

void SetShowUI(int showUi)
{
    g_show_ui = showUi;
    log_line("SetShowUI %d (the stand-in shows no UI)", showUi);
}

void SetModalUI(int modalUi)
{
    g_modal_ui = modalUi;
    log_line("SetModalUI %d", modalUi);
}

void SetThreadMode(int threadMode)
{
    g_thread_mode = threadMode;
    log_line("SetThreadMode %d", threadMode);
}

void SetFileFormat(unsigned short fileFormat)
{
    g_file_format = fileFormat;
    log_line("SetFileFormat %u", fileFormat);
}

void SetFileName(const char *fileName)
{
    snprintf(g_file_name, sizeof(g_file_name), "%s", fileName != NULL ? fileName : "");
    log_line("SetFileName '%s'", g_file_name);
}

int SetFeederEnabled(unsigned short value)
{
    g_feeder_enabled = value;
    log_line("SetFeederEnabled %u", value);
    return RC_SUCCESS;
}

int GetFeederEnabled(unsigned short *value)
{
    *value = g_feeder_enabled;
    return RC_SUCCESS;
}

int SetDuplexEnabled(unsigned short value)
{
    g_duplex_enabled = value;
    log_line("SetDuplexEnabled %u", value);
    return RC_SUCCESS;
}

int GetDuplexEnabled(unsigned short *value)
{
    *value = g_duplex_enabled;
    return RC_SUCCESS;
}

int SetPixelType(unsigned short value)
{
    g_pixel_type = value;
    log_line("SetPixelType %u", value);
    return RC_SUCCESS;
}

int GetPixelType(unsigned short *value)
{
    *value = g_pixel_type;
    return RC_SUCCESS;
}

int SetDPI(unsigned int value)
{
    g_dpi = value;
    log_line("SetDPI %u", value);
    return RC_SUCCESS;
}

int GetDPI(unsigned int *value)
{
    *value = g_dpi;
    return RC_SUCCESS;
}

/* Blocks until the feeder is done or stopped; in thread mode the sheets are fed from a thread of
 * its own, which Scan waits for. */
int Scan(void)
{
    log_line("Scan State=%d Feeder=%u Duplex=%u PixelType=%u Dpi=%u FileFormat=%u ThreadMode=%d ShowUI=%d",
             g_state, g_feeder_enabled, g_duplex_enabled, g_pixel_type, g_dpi, g_file_format, g_thread_mode, g_show_ui);
    if (g_state != 3)
    {
        g_condition = CC_SEQUENCE_ERROR;
        log_line("Scan refused: the source is not open. Condition=%d", CC_SEQUENCE_ERROR);
        return RC_FAILURE;
    }

    const char *dir = feeder_dir();
    char **paths = NULL;
    int count = dir != NULL ? load_sheets(dir, &paths) : -1;
    if (count < 0)
    {
        g_condition = CC_DEVICE_OFFLINE;
        log_line("Scan failed: the feeder folder is gone. Condition=%d", CC_DEVICE_OFFLINE);
        return RC_FAILURE;
    }

    if (count == 0)
    {
        free_sheets(paths, count);
        report_result(RC_FAILURE, CC_NO_MEDIA);
        log_line("Scan failed: no paper in the feeder. Condition=%d", CC_NO_MEDIA);
        return RC_FAILURE;
    }

    g_condition = CC_SUCCESS;
    g_stop_requested = 0;
    FeedRun run = { paths, g_feeder_enabled ? count : 1, RC_SUCCESS };
    log_line("Scan start Sheets=%d", run.count);
    set_state(4);
    pthread_t thread;
    if (g_thread_mode && pthread_create(&thread, NULL, run_feeder, &run) == 0)
    {
        pthread_join(thread, NULL);
    }
    else
    {
        run_feeder(&run);
    }

    /* The source is disabled again once the feeder is done. */
    set_state(3);
    free_sheets(paths, count);
    log_line("Scan end Result=%d Condition=%d", run.result, g_condition);
    return run.result;
}

void StopScan(void)
{
    g_stop_requested = 1;
    log_line("StopScan State=%d", g_state);
}

int Close(void)
{
    log_line("Close State=%d", g_state);
    const char *delay = getenv(CLOSE_DELAY_VARIABLE);
    if (delay != NULL)
    {
        long milliseconds = atol(delay);
        struct timespec pause = { milliseconds / 1000, (milliseconds % 1000) * 1000000L };
        /* Mono's signals cut a sleep short; the rest is slept again. */
        while (nanosleep(&pause, &pause) == -1 && errno == EINTR)
        {
        }
    }
    g_stop_requested = 1;
    for (int state = g_state - 1; state >= 0; state--)
    {
        set_state(state);
    }
    return RC_SUCCESS;
}

int GetTwainState(void)
{
    return g_state;
}

int GetConditionCode(void)
{
    return g_condition;
}
