/* Stand-in for Windows user32.dll (built as user32.dll.so by stubs/win32/win32.proj): only GetActiveWindow,
   which NativeFilePicker asks for the dialog's owner. There are no windows here, so there is no active one. */
void *GetActiveWindow(void)
{
    return 0;
}
