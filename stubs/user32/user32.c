/* Stand-in for user32.dll under Mono, not Windows: the keyboard, the program in front and the
   clipboard's sequence number, played from the folder that MURMUR_DESK names.
   - keys: lines "down 0xA3" / "up 0xA3" appended by a run. GetAsyncKeyState reads the new ones and
     hands each to the low-level keyboard hook, on the calling thread.
   - SendInput: Ctrl+C copies selection.txt to the clipboard (xsel), Ctrl+V appends the clipboard to
     field.txt in the background a moment later, as the program in front reads it once the caller
     is back in its message loop (so the caller's thread has sent its new clipboard owner to the X
     server and stays free to serve the clipboard), and any other keys are written to input.log.
   - The window in front always belongs to another program; hotkeys always register. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int code, uintptr_t message, intptr_t data);

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyboardHookData;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KeyInput;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseInput;
typedef struct { uint32_t type; union { MouseInput mouse; KeyInput key; } u; } Input;

static HookProc hook;
static long keys_read;
static unsigned char key_down[256];
static uint32_t clipboard_sequence = 1;

static const char *desk(const char *name, char *path, size_t size)
{
    const char *dir = getenv("MURMUR_DESK");
    if (!dir || !*dir) return NULL;
    snprintf(path, size, "%s/%s", dir, name);
    return path;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
    hook = proc;
    return (void *)(intptr_t)1;
}

int UnhookWindowsHookEx(void *h) { hook = NULL; return 1; }

intptr_t CallNextHookEx(void *h, int code, uintptr_t message, intptr_t data) { return 0; }

int16_t GetAsyncKeyState(int vk)
{
    char path[4096], line[256], word[16];
    unsigned int key;
    FILE *f;
    if (desk("keys", path, sizeof path) && (f = fopen(path, "r")))
    {
        fseek(f, keys_read, SEEK_SET);
        /* Only whole lines: one still being written is read next time. */
        while (fgets(line, sizeof line, f) && strchr(line, '\n'))
        {
            keys_read = ftell(f);
            if (sscanf(line, "%15s %x", word, &key) != 2 || key > 255) continue;
            int down = strcmp(word, "down") == 0;
            key_down[key] = down;
            KeyboardHookData data = { key, 0, 0, 0, 0 };
            if (hook) hook(0, down ? 0x100 : 0x101, (intptr_t)&data);
        }
        fclose(f);
    }
    return vk >= 0 && vk < 256 && key_down[vk] ? (int16_t)0x8000 : 0;
}

uint32_t SendInput(uint32_t count, const Input *inputs, int size)
{
    char path[4096], command[8400], log[256] = "";
    int control = 0;
    for (uint32_t i = 0; i < count; i++)
    {
        const Input *in = (const Input *)((const char *)inputs + (size_t)i * size);
        if (in->type != 1 || (in->u.key.flags & 2)) continue;
        uint16_t vk = in->u.key.vk;
        if (vk == 0x11 || vk == 0xA2 || vk == 0xA3) { control = 1; continue; }
        if (control && vk == 0x43)
        {
            if (desk("selection.txt", path, sizeof path) && access(path, R_OK) == 0)
            {
                snprintf(command, sizeof command, "xsel -b -i < '%s'", path);
                if (system(command) == 0) clipboard_sequence++;
            }
        }
        else if (control && vk == 0x56)
        {
            if (desk("field.txt", path, sizeof path))
            {
                snprintf(command, sizeof command, "(sleep 0.2; xsel -b -o >> '%s') &", path);
                system(command);
            }
        }
        else snprintf(log + strlen(log), sizeof log - strlen(log), "%s0x%02X", *log ? "+" : "", vk);
    }
    if (*log && desk("input.log", path, sizeof path))
    {
        FILE *f = fopen(path, "a");
        if (f) { fprintf(f, "%s\n", log); fclose(f); }
    }
    return count;
}

void *GetForegroundWindow(void) { return (void *)(intptr_t)0x10010; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process)
{
    if (process) *process = 1;
    return 1;
}

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t vk) { return 1; }

int UnregisterHotKey(void *window, int id) { return 1; }

uint32_t GetClipboardSequenceNumber(void) { return clipboard_sequence; }
