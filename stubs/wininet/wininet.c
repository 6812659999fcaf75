/* Stand-in for Windows' wininet.dll, which can't be had off Windows: only InternetGetConnectedState,
   answered from this machine's network interfaces. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int connected = 0;

    if (getifaddrs(&list) == 0)
    {
        for (i = list; i; i = i->ifa_next)
        {
            if ((i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING) && !(i->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        }
        freeifaddrs(list);
    }
    *flags = connected ? 0x02 : 0;
    return connected;
}
