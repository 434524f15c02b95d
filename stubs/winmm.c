/*
 * Stand-in for the MCI string interface of Windows' winmm.dll, built as winmm.dll.so: a device of
 * one alias that opens an MP3 (its real length read through libmpg123), keeps its volume and when a
 * play ends, answers status queries, and prints a line for each play and stop. No audio is produced.
 */
#include <iconv.h>
#include <mpg123.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275

static char alias[64], file[4096];
static long length_ms; /* 0 while nothing is open */
static int volume;
static double until; /* the monotonic clock's second at which the last play ends */

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* The MP3's length in milliseconds, or 0 when it is not a readable MP3. */
static long mp3_length(const char *path)
{
    mpg123_handle *handle = mpg123_new(NULL, NULL);
    long rate = 0;
    int channels, encoding;
    off_t samples = 0;
    if (handle && mpg123_param(handle, MPG123_ADD_FLAGS, MPG123_QUIET, 0) == MPG123_OK &&
        mpg123_open(handle, path) == MPG123_OK && mpg123_scan(handle) == MPG123_OK &&
        mpg123_getformat(handle, &rate, &channels, &encoding) == MPG123_OK)
        samples = mpg123_length(handle);
    mpg123_delete(handle);
    return samples > 0 && rate > 0 ? (long)(samples * 1000 / rate) : 0;
}

/* Answers in the caller's UTF-16 buffer, cut to its size. */
static int answer(uint16_t *result, int size, const char *text)
{
    int i = 0;
    for (; result && i < size - 1 && text[i]; i++) result[i] = (uint16_t)text[i];
    if (result && size > 0) result[i] = 0;
    return 0;
}

int mciSendStringW(const uint16_t *command, uint16_t *result, int size, void *callback)
{
    char line[4352], name[64], verb[16], text[32], *in = (char *)command, *out = line;
    size_t in_left = 0, out_left = sizeof line - 1;
    int skip = 0;
    (void)callback;
    while (command[in_left / 2]) in_left += 2;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &in_left, &out, &out_left);
    iconv_close(utf8);
    *out = 0;

    if (sscanf(line, "open \"%4095[^\"]\" type mpegvideo alias %63s", file, name) == 2)
    {
        until = 0;
        volume = 1000;
        strcpy(alias, name);
        return (length_ms = mp3_length(file)) ? 0 : MCIERR_FILE_NOT_FOUND;
    }
    if (sscanf(line, "%15s %63s %n", verb, name, &skip) < 2 || !length_ms || strcmp(name, alias))
        return MCIERR_INVALID_DEVICE_NAME;
    const char *rest = line + skip;
    if (!strcmp(verb, "set") && !strcmp(rest, "time format milliseconds")) return 0;
    if (!strcmp(verb, "setaudio") && sscanf(rest, "volume to %d", &volume) == 1) return 0;
    if (!strcmp(verb, "status"))
    {
        if (!strcmp(rest, "length")) snprintf(text, sizeof text, "%ld", length_ms);
        else if (!strcmp(rest, "volume")) snprintf(text, sizeof text, "%d", volume);
        else if (!strcmp(rest, "mode")) strcpy(text, now() < until ? "playing" : "stopped");
        else return MCIERR_UNRECOGNIZED_KEYWORD;
        return answer(result, size, text);
    }
    if (!strcmp(verb, "play") && !strcmp(rest, "from 0")) until = now() + length_ms / 1000.0;
    else if (!strcmp(verb, "stop")) until = 0;
    else if (!strcmp(verb, "close")) return length_ms = 0;
    else return MCIERR_UNRECOGNIZED_COMMAND;
    printf("winmm: %s %s at volume %d\n", verb, file, volume);
    fflush(stdout);
    return 0;
}
