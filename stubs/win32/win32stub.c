/*
 * Stand-in for Win32 calls that do not exist under Mono on Linux (see README), mapped by the
 * <dllmap> entries in src/App.config.
 * - user32's SendMessageW: the text boxes' cue banners; nothing to do here.
 * - winspool.Drv: a plain spooler. OpenPrinterW takes any name; each document's bytes are appended
 *   to "<printer name>.prn" in $STANDIN_OUTPUT_DIR (the system temp folder when unset).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

intptr_t SendMessageW(intptr_t hWnd, uint32_t msg, intptr_t wParam, const void *lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}

typedef struct
{
    char path[4096];
    FILE *document;
} stub_printer;

/* Appends a UTF-16 string to a UTF-8 buffer of the given size. */
static void append_utf16(char *out, size_t size, const uint16_t *text)
{
    size_t used = strlen(out);
    for (; *text; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }

        char bytes[4];
        size_t count = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (count == 1)
        {
            bytes[0] = (char)c;
        }
        else
        {
            for (size_t i = count - 1; i > 0; i--)
            {
                bytes[i] = (char)(0x80 | (c & 0x3F));
                c >>= 6;
            }
            bytes[0] = (char)((0xF00 >> count) | c);
        }

        if (used + count + 1 > size)
        {
            return;
        }
        memcpy(out + used, bytes, count);
        used += count;
        out[used] = '\0';
    }
}

int OpenPrinterW(const uint16_t *printerName, intptr_t *printer, void *defaults)
{
    (void)defaults;
    const char *folder = getenv("STANDIN_OUTPUT_DIR");
    if (!folder || !*folder)
    {
        folder = getenv("TMPDIR");
    }
    if (!folder || !*folder)
    {
        folder = "/tmp";
    }

    stub_printer *opened = calloc(1, sizeof(stub_printer));
    if (!opened)
    {
        return 0;
    }
    snprintf(opened->path, sizeof(opened->path), "%s/", folder);
    append_utf16(opened->path, sizeof(opened->path) - 4, printerName);
    strcat(opened->path, ".prn");
    *printer = (intptr_t)opened;
    return 1;
}

int ClosePrinter(intptr_t printer)
{
    stub_printer *opened = (stub_printer *)printer;
    if (opened->document)
    {
        fclose(opened->document);
    }
    free(opened);
    return 1;
}

uint32_t StartDocPrinterW(intptr_t printer, uint32_t level, const void *docInfo)
{
    (void)level;
    (void)docInfo;
    stub_printer *opened = (stub_printer *)printer;
    opened->document = fopen(opened->path, "ab");
    return opened->document ? 1 : 0;
}

int StartPagePrinter(intptr_t printer)
{
    return ((stub_printer *)printer)->document != NULL;
}

int WritePrinter(intptr_t printer, const void *bytes, uint32_t count, uint32_t *written)
{
    stub_printer *opened = (stub_printer *)printer;
    *written = (uint32_t)fwrite(bytes, 1, count, opened->document);
    return *written == count;
}

int EndPagePrinter(intptr_t printer)
{
    return fflush(((stub_printer *)printer)->document) == 0;
}

int EndDocPrinter(intptr_t printer)
{
    stub_printer *opened = (stub_printer *)printer;
    int closed = fclose(opened->document) == 0;
    opened->document = NULL;
    return closed;
}
