/*
 * Preloaded before libfaketime in tests/run.sh. Under libfaketime 0.9.10, clock_nanosleep with
 * TIMER_ABSTIME now and then fails with EINVAL when its target has just passed, and Mono aborts on
 * that (monoeg_g_usleep). A sleep whose target has passed is over, so such a call returns 0.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <time.h>

int clock_nanosleep(clockid_t clock_id, int flags, const struct timespec *request, struct timespec *remain)
{
    static int (*next)(clockid_t, int, const struct timespec *, struct timespec *);
    if (!next)
        next = (int (*)(clockid_t, int, const struct timespec *, struct timespec *)) dlsym(RTLD_NEXT, "clock_nanosleep");
    int result = next(clock_id, flags, request, remain);
    return result == EINVAL && (flags & TIMER_ABSTIME) ? 0 : result;
}
