/*
 * Stand-in for Windows' wininet.dll: Mono resolves [DllImport("wininet.dll")] to libwininet.so
 * in the exe's folder, where the build puts this. LoginForm calls InternetSetOption with
 * INTERNET_OPTION_END_BROWSER_SESSION after every account login, to end the embedded browser's
 * session and so drop its cookies. No browser keeps a session here, so that option has nothing
 * to end and succeeds; any other option is not supported and fails.
 */
#define INTERNET_OPTION_END_BROWSER_SESSION 42

int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    (void)buffer;
    (void)length;
    return internet == 0 && option == INTERNET_OPTION_END_BROWSER_SESSION;
}
