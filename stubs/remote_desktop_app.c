/* Stand-in payload for the Remote Desktop app (app ids remote-desktop-app / remote-desktop-app-rose) in the
 * sample feed, built by install.sh as payloads/RemoteDesktopApp.exe. A native program, so that under Mono
 * the running host is seen by its own name and path, as the support banner looks for it.
 *   --check-firewall                 exit 0 when its firewall rule is in place, 1 when setup is needed
 *   --setup-firewall                 puts the rule in place (the elevated step), exit 0
 *   --host-support FILE --viewer V   writes the pairing file FILE, then hosts until FILE is removed,
 *                                    SIGTERM, or 4 hours
 *   --connect FILE                   reads a pairing file and "connects" (exit 1 when it is unreadable)
 * The rule and a log of every call are kept in <state>: $APPUPDATER_STANDINS/state, else the exe's folder.
 * A file "firewall-unsupported" there makes --check-firewall answer 2. */
#include <limits.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static char state[PATH_MAX];

static void path(char *out, const char *name) { snprintf(out, PATH_MAX, "%s/%s", state, name); }

static void note(const char *fmt, const char *a, const char *b)
{
    char p[PATH_MAX], when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%F %T", localtime(&now));
    path(p, "remote-desktop.log");
    FILE *f = fopen(p, "a");
    if (!f) return;
    fprintf(f, "%s\t", when);
    fprintf(f, fmt, a, b);
    fputc('\n', f);
    fclose(f);
}

int main(int argc, char **argv)
{
    const char *root = getenv("APPUPDATER_STANDINS");
    char self[PATH_MAX] = ".", rule[PATH_MAX], off[PATH_MAX];
    if (root && *root) snprintf(state, sizeof state, "%s/state", root);
    else {
        ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
        self[n > 0 ? n : 1] = 0;
        snprintf(state, sizeof state, "%s", dirname(self));
    }
    path(rule, "firewall-rule");
    path(off, "firewall-unsupported");
    const char *flag = argc > 1 ? argv[1] : "";
    if (!strcmp(flag, "--check-firewall")) {
        int code = access(off, F_OK) == 0 ? 2 : access(rule, F_OK) == 0 ? 0 : 1;
        note("check-firewall: %s%s", code == 0 ? "rule in place" : code == 1 ? "setup needed" : "unsupported", "");
        return code;
    }
    if (!strcmp(flag, "--setup-firewall")) {
        FILE *f = fopen(rule, "w");
        if (!f) return 2;
        fputs("allow inbound TCP 3390\n", f);
        fclose(f);
        note("setup-firewall: rule added%s%s", "", "");
        return 0;
    }
    if (!strcmp(flag, "--host-support") && argc > 2) {
        const char *viewer = argc > 4 && !strcmp(argv[3], "--viewer") ? argv[4] : "";
        char host[256] = "localhost", tmp[PATH_MAX + 8];
        gethostname(host, sizeof host);
        srand(time(NULL) ^ getpid());
        snprintf(tmp, sizeof tmp, "%s.tmp", argv[2]);
        FILE *f = fopen(tmp, "w");
        if (!f) { note("host-support: cannot write %s%s", argv[2], ""); return 1; }
        fprintf(f, "{\"host\":\"%s\",\"port\":3390,\"code\":\"%06d\",\"viewer\":\"%s\",\"pid\":%d,\"createdUtc\":%ld}\n",
                host, rand() % 1000000, viewer, (int)getpid(), (long)time(NULL));
        fclose(f);
        rename(tmp, argv[2]);
        note("host-support: pairing file %s for %s", argv[2], viewer);
        for (int s = 0; s < 4 * 3600 && access(argv[2], F_OK) == 0; s++) sleep(1);
        note("host-support: session over (%s)%s", access(argv[2], F_OK) ? "pairing file removed" : "4 hours", "");
        return 0;
    }
    if (!strcmp(flag, "--connect") && argc > 2) {
        char line[1024] = "";
        FILE *f = fopen(argv[2], "r");
        if (!f || !fgets(line, sizeof line, f) || !strstr(line, "\"code\"")) {
            note("connect: no pairing in %s%s", argv[2], "");
            if (f) fclose(f);
            return 1;
        }
        fclose(f);
        line[strcspn(line, "\n")] = 0;
        note("connect: %s%s", line, "");
        return 0;
    }
    note("opened %s%s", flag, "");
    return 0;
}
