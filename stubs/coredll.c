/* Stand-in for the handheld's coredll.dll, built as libCoredll.so and libcoredll.so for the
 * two spellings the agent uses. This machine is not the device the agent is made for:
 * KernelIoControl answers no call. It has no task bar window either, so FindWindow finds none
 * and FullScreenClass goes no further. */
#include <stdint.h>

uint32_t KernelIoControl(uint32_t code, void *inBuffer, uint32_t inSize, void *outBuffer, uint32_t outSize, uint32_t *returned)
{
    return 0;
}

void *FindWindow(const char *windowName, const char *className)
{
    return 0;
}
