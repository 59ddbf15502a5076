/* Stand-in for Windows' iphlpapi.dll on Linux: only GetBestInterfaceEx, as NetworkMonitor.BestRoute
   calls it. The kernel is asked for its route by connecting a UDP socket (nothing is sent); the
   interface that holds the local address it picks gives the index. 0 on success, non-zero without
   a route. */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

uint32_t GetBestInterfaceEx(const unsigned char *address, uint32_t *index)
{
    struct sockaddr_storage target = {0}, local = {0};
    socklen_t size;
    uint16_t family;
    memcpy(&family, address, 2);
    if (family == 2) {
        struct sockaddr_in *in = (struct sockaddr_in *)&target;
        in->sin_family = AF_INET;
        in->sin_port = htons(53);
        memcpy(&in->sin_addr, address + 4, 4);
        size = sizeof *in;
    } else if (family == 23) {
        struct sockaddr_in6 *in6 = (struct sockaddr_in6 *)&target;
        in6->sin6_family = AF_INET6;
        in6->sin6_port = htons(53);
        memcpy(&in6->sin6_addr, address + 8, 16);
        size = sizeof *in6;
    } else
        return 87;
    int s = socket(target.ss_family, SOCK_DGRAM, 0);
    if (s < 0)
        return 1;
    socklen_t localSize = sizeof local;
    int failed = connect(s, (struct sockaddr *)&target, size) || getsockname(s, (struct sockaddr *)&local, &localSize);
    close(s);
    if (failed)
        return 1232; /* the network location cannot be reached */
    struct ifaddrs *all, *a;
    if (getifaddrs(&all))
        return 1;
    uint32_t result = 1168; /* not found */
    for (a = all; a && result; a = a->ifa_next) {
        if (!a->ifa_addr || a->ifa_addr->sa_family != local.ss_family)
            continue;
        int same = local.ss_family == AF_INET
            ? !memcmp(&((struct sockaddr_in *)a->ifa_addr)->sin_addr, &((struct sockaddr_in *)&local)->sin_addr, 4)
            : !memcmp(&((struct sockaddr_in6 *)a->ifa_addr)->sin6_addr, &((struct sockaddr_in6 *)&local)->sin6_addr, 16);
        if (same && (*index = if_nametoindex(a->ifa_name)))
            result = 0;
    }
    freeifaddrs(all);
    return result;
}
