/* Stand-in for AvTunProxy (avtunproxy.exe), the tunnel proxy of the portals: it only runs until it is ended.
 * Built as avtunproxy.exe, so that Mono's Process.GetProcessesByName("avtunproxy") sees it. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
