/* Stand-in for the two shell32.dll calls WindowsEvents makes; built as libshell32.so beside LiveScore.exe. */
#include <stdint.h>

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *application_id)
{
    (void)application_id;
    return 0;
}

/* 5 is QUNS_ACCEPTS_NOTIFICATIONS: this desktop always accepts notifications. */
int SHQueryUserNotificationState(int *state)
{
    *state = 5;
    return 0;
}
