/* Stand-in for the two Windows calls that ZallaVo's CtlFolderTree makes: uxtheme.dll
   SetWindowTheme and user32.dll SendMessage. Mono's WinForms has no native theme or native
   tree-view control behind a window handle, so both do nothing and report success.
   ZallaVo.dll.config maps both DLL names to this library. */
int SetWindowTheme(void *hWnd, const void *pszSubAppName, const void *pszSubIdList)
{
    return 0;
}

void *SendMessage(void *hWnd, int nMsg, void *wParam, void *lParam)
{
    return 0;
}
