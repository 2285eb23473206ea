/* Stand-in for the web browser that Process.Start(url) opens (Windows shell "open" of a URL).
   Mono 6.8 here cannot open a URL: its xdg-open fallback returns before it runs anything. Preloaded into Mono
   (LD_PRELOAD=browser.so), this file lets Mono's first try, which runs the URL itself as a program, find a URL
   and run instead the command in $ATLAS_BROWSER (default: open-url beside this file) with the URL. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>
#include <stdio.h>
#include <sys/stat.h>

static const char *url_in(const char *path) {
    const char *at = path ? strstr(path, "http:/") : NULL;
    if (!at) at = path ? strstr(path, "https:/") : NULL;
    return at;
}

int access(const char *path, int mode) {
    static int (*real)(const char *, int);
    if (url_in(path)) return 0;
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return real(path, mode);
}

int stat(const char *path, struct stat *st) {
    static int (*real)(const char *, struct stat *);
    if (url_in(path)) { memset(st, 0, sizeof *st); st->st_mode = S_IFREG | 0755; return 0; }
    if (!real) real = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return real(path, st);
}

static int open_url(const char *path) {
    static char url[8192], browser[4096];
    const char *at = url_in(path), *colon = strchr(at, ':');
    const char *rest = colon + 1;
    while (*rest == '/') rest++;
    snprintf(url, sizeof url, "%.*s//%s", (int)(colon - at + 1), at, rest);
    const char *command = getenv("ATLAS_BROWSER");
    if (!command) {
        Dl_info self;
        dladdr((void *)open_url, &self);
        snprintf(browser, sizeof browser, "%s", self.dli_fname);
        char *slash = strrchr(browser, '/');
        strcpy(slash ? slash + 1 : browser, "open-url");
        command = browser;
    }
    char *argv[] = { (char *)command, url, NULL };
    unsetenv("LD_PRELOAD");
    return execv(command, argv);
}

int execv(const char *path, char *const argv[]) {
    static int (*real)(const char *, char *const[]);
    if (url_in(path)) return open_url(path);
    if (!real) real = (int (*)(const char *, char *const[]))dlsym(RTLD_NEXT, "execv");
    return real(path, argv);
}

int execve(const char *path, char *const argv[], char *const envp[]) {
    static int (*real)(const char *, char *const[], char *const[]);
    if (url_in(path)) return open_url(path);
    if (!real) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    return real(path, argv, envp);
}
