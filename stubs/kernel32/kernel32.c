/* Stand-in for the two Windows KERNEL32 calls that Module1 makes, EncodePointer and DecodePointer.
 * Built as libKERNEL32.dll.so, the name .NET looks for on Linux for "KERNEL32.dll". A pointer is
 * encoded reversibly with a secret drawn once per process; DecodePointer undoes it. */
#include <stdint.h>
#include <sys/random.h>

static uintptr_t secret;

__attribute__((constructor)) static void draw_secret(void)
{
    while (getrandom(&secret, sizeof secret, 0) != sizeof secret)
        ;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}
