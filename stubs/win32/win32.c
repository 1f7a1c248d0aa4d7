/*
 * Stand-in for the Win32 entry points the app P/Invokes (user32.dll GetAsyncKeyState,
 * winmm.dll timeBeginPeriod/timeEndPeriod, xinput1_4.dll XInputGetState) when it runs under
 * Mono on Linux. The one file is built three times, as libuser32.so, libwinmm.so and
 * libxinput1_4.so beside App.exe, which is where Mono looks for "user32.dll" and the others.
 *
 * GetAsyncKeyState reads the X server's keyboard ($DISPLAY, e.g. Xvfb) with XQueryKeymap, so
 * keys pressed with xdotool reach the app's key captures. timeBeginPeriod/timeEndPeriod
 * succeed and do nothing. XInputGetState reports no pad connected.
 *
 *   gcc -shared -fPIC -o libuser32.so win32.c -lX11
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int display_tried;

/* Up to three X keysyms for one Windows virtual-key code (0 = unused). */
typedef struct { KeySym ks[3]; } vk_keysyms;

static vk_keysyms lookup(int vk)
{
    vk_keysyms r = {{0, 0, 0}};
    if (vk >= 'A' && vk <= 'Z') { r.ks[0] = XK_a + (vk - 'A'); return r; }
    if (vk >= '0' && vk <= '9') { r.ks[0] = XK_0 + (vk - '0'); return r; }
    if (vk >= 0x60 && vk <= 0x69) { r.ks[0] = XK_KP_0 + (vk - 0x60); return r; }  /* VK_NUMPAD0..9 */
    if (vk >= 0x70 && vk <= 0x87) { r.ks[0] = XK_F1 + (vk - 0x70); return r; }    /* VK_F1..F24 */
    switch (vk) {
    case 0x08: r.ks[0] = XK_BackSpace; break;                                     /* VK_BACK */
    case 0x09: r.ks[0] = XK_Tab; r.ks[1] = XK_ISO_Left_Tab; break;                /* VK_TAB */
    case 0x0D: r.ks[0] = XK_Return; r.ks[1] = XK_KP_Enter; break;                 /* VK_RETURN */
    case 0x10: r.ks[0] = XK_Shift_L; r.ks[1] = XK_Shift_R; break;                 /* VK_SHIFT */
    case 0x11: r.ks[0] = XK_Control_L; r.ks[1] = XK_Control_R; break;             /* VK_CONTROL */
    case 0x12: r.ks[0] = XK_Alt_L; r.ks[1] = XK_Alt_R; r.ks[2] = XK_ISO_Level3_Shift; break; /* VK_MENU */
    case 0x13: r.ks[0] = XK_Pause; break;                                         /* VK_PAUSE */
    case 0x14: r.ks[0] = XK_Caps_Lock; break;                                     /* VK_CAPITAL */
    case 0x1B: r.ks[0] = XK_Escape; break;                                        /* VK_ESCAPE */
    case 0x20: r.ks[0] = XK_space; break;                                         /* VK_SPACE */
    case 0x21: r.ks[0] = XK_Prior; break;                                         /* VK_PRIOR */
    case 0x22: r.ks[0] = XK_Next; break;                                          /* VK_NEXT */
    case 0x23: r.ks[0] = XK_End; break;                                           /* VK_END */
    case 0x24: r.ks[0] = XK_Home; break;                                          /* VK_HOME */
    case 0x25: r.ks[0] = XK_Left; break;                                          /* VK_LEFT */
    case 0x26: r.ks[0] = XK_Up; break;                                            /* VK_UP */
    case 0x27: r.ks[0] = XK_Right; break;                                         /* VK_RIGHT */
    case 0x28: r.ks[0] = XK_Down; break;                                          /* VK_DOWN */
    case 0x2C: r.ks[0] = XK_Print; break;                                         /* VK_SNAPSHOT */
    case 0x2D: r.ks[0] = XK_Insert; break;                                        /* VK_INSERT */
    case 0x2E: r.ks[0] = XK_Delete; break;                                        /* VK_DELETE */
    case 0x5B: r.ks[0] = XK_Super_L; break;                                       /* VK_LWIN */
    case 0x5C: r.ks[0] = XK_Super_R; break;                                       /* VK_RWIN */
    case 0x5D: r.ks[0] = XK_Menu; break;                                          /* VK_APPS */
    case 0x6A: r.ks[0] = XK_KP_Multiply; break;                                   /* VK_MULTIPLY */
    case 0x6B: r.ks[0] = XK_KP_Add; break;                                        /* VK_ADD */
    case 0x6D: r.ks[0] = XK_KP_Subtract; break;                                   /* VK_SUBTRACT */
    case 0x6E: r.ks[0] = XK_KP_Decimal; break;                                    /* VK_DECIMAL */
    case 0x6F: r.ks[0] = XK_KP_Divide; break;                                     /* VK_DIVIDE */
    case 0x90: r.ks[0] = XK_Num_Lock; break;                                      /* VK_NUMLOCK */
    case 0x91: r.ks[0] = XK_Scroll_Lock; break;                                   /* VK_SCROLL */
    case 0xA0: r.ks[0] = XK_Shift_L; break;                                       /* VK_LSHIFT */
    case 0xA1: r.ks[0] = XK_Shift_R; break;                                       /* VK_RSHIFT */
    case 0xA2: r.ks[0] = XK_Control_L; break;                                     /* VK_LCONTROL */
    case 0xA3: r.ks[0] = XK_Control_R; break;                                     /* VK_RCONTROL */
    case 0xA4: r.ks[0] = XK_Alt_L; break;                                         /* VK_LMENU */
    case 0xA5: r.ks[0] = XK_Alt_R; r.ks[1] = XK_ISO_Level3_Shift; break;          /* VK_RMENU */
    /* US-layout punctuation (VK_OEM_*), so the app's key captures see these keys too. */
    case 0xBA: r.ks[0] = XK_semicolon; break;
    case 0xBB: r.ks[0] = XK_equal; break;
    case 0xBC: r.ks[0] = XK_comma; break;
    case 0xBD: r.ks[0] = XK_minus; break;
    case 0xBE: r.ks[0] = XK_period; break;
    case 0xBF: r.ks[0] = XK_slash; break;
    case 0xC0: r.ks[0] = XK_grave; break;
    case 0xDB: r.ks[0] = XK_bracketleft; break;
    case 0xDC: r.ks[0] = XK_backslash; break;
    case 0xDD: r.ks[0] = XK_bracketright; break;
    case 0xDE: r.ks[0] = XK_apostrophe; break;
    }
    return r;
}

/* user32.dll: high bit set while the key is down; 0 for unknown keys or without an X display. */
EXPORT int16_t GetAsyncKeyState(int vk)
{
    vk_keysyms m = lookup(vk);
    if (m.ks[0] == 0) return 0;

    int down = 0;
    pthread_mutex_lock(&lock);
    if (!display_tried) { display_tried = 1; display = XOpenDisplay(NULL); }
    if (display) {
        char keys[32];
        XQueryKeymap(display, keys);
        for (int i = 0; i < 3 && m.ks[i] != 0 && !down; i++) {
            KeyCode kc = XKeysymToKeycode(display, m.ks[i]);
            if (kc != 0 && (keys[kc >> 3] & (1 << (kc & 7)))) down = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return down ? (int16_t)0x8000 : 0;
}

/* winmm.dll: TIMERR_NOERROR. */
EXPORT unsigned int timeBeginPeriod(unsigned int period) { (void)period; return 0; }
EXPORT unsigned int timeEndPeriod(unsigned int period) { (void)period; return 0; }

/* xinput1_4.dll: ERROR_DEVICE_NOT_CONNECTED for every slot. */
EXPORT uint32_t XInputGetState(uint32_t user_index, void *state)
{
    (void)user_index; (void)state;
    return 1167;
}
