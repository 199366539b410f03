/*
 * Stand-in for User32.dll's PeekMessage, which exists only on Windows; built by gcc into
 * libUser32.so, which Mono loads for [DllImport("User32.dll")]. It reports a message waiting on
 * every second call, so each pass of an idle handler that draws while no message is waiting draws
 * one frame and then hands control back to the message loop, which keeps answering input.
 */
static int calls;

int PeekMessage(void *msg, void *hWnd, unsigned int filterMin, unsigned int filterMax, unsigned int flags)
{
    return ++calls % 2 == 0;
}
