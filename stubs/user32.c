/* Stand-in for the two user32.dll calls the launcher makes (window drag, text box cue banner),
   which Mono on Linux does not have. Built beside the exe on non-Windows builds; does nothing. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }
