/* Stand-in for the user32.dll call StudioSearch makes (the search box's cue text); built as libuser32.so beside LiveScore.exe. */
#include <stdint.h>

intptr_t SendMessage(void *window, int message, intptr_t parameter, const uint16_t *value)
{
    (void)window; (void)message; (void)parameter; (void)value;
    return 0;
}
