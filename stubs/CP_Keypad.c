/* Stand-in for the handheld's keypad library CP_Keypad.dll. This machine has no keypad:
 * a button assignment is taken and changes nothing. */
int SetButtonAssignment(int buttonID, int keyCode, void *buffer)
{
    return 0;
}
