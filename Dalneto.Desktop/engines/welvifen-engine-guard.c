/*
 * welvifen-engine-guard: starts a network engine for the desktop program and keeps it tied to it.
 *
 *   welvifen-engine-guard PARENT_PID ENGINE [ARGUMENTS...]
 *
 * The engine inherits standard input, output and error, so the program's configuration on stdin
 * and the engine's output pass straight through. SIGTERM, SIGINT and SIGHUP are passed on to the
 * engine. When the program PARENT_PID is gone (this guard was handed to another parent, or the
 * process no longer exists), the engine gets SIGTERM and, five seconds later, SIGKILL. The engine
 * also dies with the guard (PR_SET_PDEATHSIG). The guard exits with the engine's status, or
 * 128 + the signal that ended it.
 *
 * Built by stubs/engines.sh: cc -O2 -o engines/welvifen-engine-guard welvifen-engine-guard.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t pending;

static void on_signal(int sig) { pending = sig; }

static int parent_alive(pid_t parent, int direct)
{
    if (direct) return getppid() == parent;
    return kill(parent, 0) == 0 || errno == EPERM;
}

int main(int argc, char **argv)
{
    if (argc < 3) {
        fprintf(stderr, "usage: %s PARENT_PID ENGINE [ARGUMENTS...]\n", argv[0]);
        return 2;
    }
    char *end;
    long parent = strtol(argv[1], &end, 10);
    if (*argv[1] == '\0' || *end != '\0' || parent <= 1) {
        fprintf(stderr, "welvifen-engine-guard: bad parent process id '%s'\n", argv[1]);
        return 2;
    }
    /* Normally the program that starts the guard is the one it watches: a change of parent is
       then the surest sign that it died. */
    int direct = getppid() == (pid_t)parent;
    pid_t guard = getpid();

    struct sigaction action;
    memset(&action, 0, sizeof action);
    action.sa_handler = on_signal;
    sigemptyset(&action.sa_mask);
    sigaction(SIGTERM, &action, NULL);
    sigaction(SIGINT, &action, NULL);
    sigaction(SIGHUP, &action, NULL);

    pid_t child = fork();
    if (child < 0) {
        perror("welvifen-engine-guard: fork");
        return 1;
    }
    if (child == 0) {
        signal(SIGTERM, SIG_DFL);
        signal(SIGINT, SIG_DFL);
        signal(SIGHUP, SIG_DFL);
        prctl(PR_SET_PDEATHSIG, SIGKILL);
        if (getppid() != guard) _exit(1);
        execv(argv[2], argv + 2);
        fprintf(stderr, "welvifen-engine-guard: %s: %s\n", argv[2], strerror(errno));
        _exit(127);
    }

    int status = 0;
    struct timespec started_kill = {0, 0}, now, pause = {0, 100 * 1000 * 1000};
    for (;;) {
        pid_t done = waitpid(child, &status, WNOHANG);
        if (done == child) break;
        if (done < 0 && errno != EINTR) {
            perror("welvifen-engine-guard: waitpid");
            return 1;
        }
        int sig = pending;
        if (sig) {
            pending = 0;
            kill(child, sig);
        }
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (started_kill.tv_sec == 0 && !parent_alive((pid_t)parent, direct)) {
            kill(child, SIGTERM);
            started_kill = now;
        } else if (started_kill.tv_sec != 0 && now.tv_sec - started_kill.tv_sec >= 5) {
            kill(child, SIGKILL);
        }
        nanosleep(&pause, NULL);
    }
    if (WIFEXITED(status)) return WEXITSTATUS(status);
    if (WIFSIGNALED(status)) return 128 + WTERMSIG(status);
    return 1;
}
