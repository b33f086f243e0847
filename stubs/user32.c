/*
 * Stand-in for Windows' user32.dll, for running ReagDesk under Mono off Windows. It is not
 * Windows: it holds only the functions the client calls, with these behaviours:
 *   RegisterHotKey fails (no global hotkeys here), UnregisterHotKey succeeds,
 *   OpenInputDesktop, GetUserObjectInformationW and CloseDesktop report the "Default" desktop,
 *   GetCursorInfo fails (no cursor is drawn into captures),
 *   SendInput writes one line an event to standard error and reports every event inserted.
 * The client's build compiles it to libuser32.so beside ReagDesk.exe.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct { int32_t x, y, data, flags, time; void *extra; } mouse_input;
typedef struct { uint16_t key, scan; int32_t flags, time; void *extra; } keyboard_input;
typedef struct { int32_t type; union { mouse_input mouse; keyboard_input keyboard; } data; } input;

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 0; }

int UnregisterHotKey(void *window, int id) { return 1; }

void *OpenInputDesktop(unsigned flags, int inherit, unsigned access) { return (void *)1; }

int GetUserObjectInformationW(void *handle, int index, void *info, unsigned length, unsigned *needed)
{
    static const uint16_t name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    if (needed) *needed = sizeof name;
    /* Index 2 is the object's name; nothing else is asked for. */
    if (index != 2 || info == NULL || length < sizeof name) return 0;
    memcpy(info, name, sizeof name);
    return 1;
}

int CloseDesktop(void *desktop) { return 1; }

int GetCursorInfo(void *info) { return 0; }

unsigned SendInput(unsigned count, const input *inputs, int size)
{
    if (size != (int)sizeof(input)) return 0;
    for (unsigned i = 0; i < count; i++)
    {
        if (inputs[i].type == 0)
            fprintf(stderr, "SendInput mouse x=%d y=%d data=%d flags=0x%04x\n", inputs[i].data.mouse.x,
                inputs[i].data.mouse.y, inputs[i].data.mouse.data, (unsigned)inputs[i].data.mouse.flags);
        else
            fprintf(stderr, "SendInput key vk=%u scan=%u flags=0x%04x\n", inputs[i].data.keyboard.key,
                inputs[i].data.keyboard.scan, (unsigned)inputs[i].data.keyboard.flags);
    }
    fflush(stderr);
    return count;
}
