/* Stand-in for the NCES client (NTClientSoftware.exe), the host program that serves the portals' signing on
 * 127.0.0.1:8084. It listens there, accepts and closes each connection, until it is ended.
 * Built as NTClientSoftware.exe, so that Mono's Process.GetProcessesByName("NTClientSoftware") sees it. */
#include <netinet/in.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(void)
{
    int one = 1;
    struct sockaddr_in addr;
    int server = socket(AF_INET, SOCK_STREAM, 0);
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons(8084);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (server < 0 || bind(server, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(server, 16) != 0) {
        perror("NTClientSoftware: 127.0.0.1:8084");
        return 1;
    }
    for (;;) {
        int client = accept(server, NULL, NULL);
        if (client >= 0) close(client);
    }
}
