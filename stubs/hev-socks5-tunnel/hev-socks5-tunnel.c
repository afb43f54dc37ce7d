/*
 * Stand-in, not part of VelviRix: hev-socks5-tunnel, the user-space tun-to-SOCKS5 forwarder the
 * daemon starts beside itself (Tun2Socks.cs) with the path of the YAML config it wrote.
 * This stand-in forwards nothing: it reads the config's tunnel name, mtu and ipv4 address, creates
 * that tun interface (/dev/net/tun, IFF_TUN | IFF_NO_PI), sets its MTU and address, brings it up
 * and holds it, reading and dropping the packets routed into it (they count in the interface's
 * byte counters), until it is killed; the interface vanishes with the process.
 * Built by ../Makefile into ../bin/hev-socks5-tunnel.
 * usage: hev-socks5-tunnel CONFIG.yml
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/if_tun.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv) {
    FILE *f = argc == 2 ? fopen(argv[1], "r") : NULL;
    if (!f) {
        fprintf(stderr, "usage: %s CONFIG.yml (config not readable)\n", argv[0]);
        return 1;
    }
    /* name, mtu and ipv4 are keys of the top-level "tunnel:" section */
    char line[512], section[64] = "", name[IFNAMSIZ] = "tun0", ipv4[64] = "";
    int mtu = 8500;
    while (fgets(line, sizeof line, f)) {
        char key[64], value[128];
        if (line[0] == '\n' || line[0] == '#') continue;
        if (line[0] != ' ' && sscanf(line, "%63[^:]:", section) == 1) continue;
        if (strcmp(section, "tunnel") || sscanf(line, " %63[^:]: %127s", key, value) != 2) continue;
        char *v = value + (*value == '\'' || *value == '"');
        v[strcspn(v, "'\"")] = 0;
        if (!strcmp(key, "name")) snprintf(name, sizeof name, "%s", v);
        else if (!strcmp(key, "mtu")) mtu = atoi(v);
        else if (!strcmp(key, "ipv4")) snprintf(ipv4, sizeof ipv4, "%s", v);
    }
    fclose(f);

    int tun = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    struct ifreq ifr = {0};
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    snprintf(ifr.ifr_name, IFNAMSIZ, "%s", name);
    if (tun < 0 || ioctl(tun, TUNSETIFF, &ifr) < 0) {
        perror("tun");
        return 1;
    }
    int s = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    ifr.ifr_mtu = mtu;
    if (ioctl(s, SIOCSIFMTU, &ifr) < 0) {
        perror("mtu");
        return 1;
    }
    struct sockaddr_in *sin = (struct sockaddr_in *)&ifr.ifr_addr;
    if (*ipv4) {
        sin->sin_family = AF_INET;
        if (inet_pton(AF_INET, ipv4, &sin->sin_addr) != 1 || ioctl(s, SIOCSIFADDR, &ifr) < 0) {
            perror("ipv4");
            return 1;
        }
    }
    if (ioctl(s, SIOCGIFFLAGS, &ifr) < 0 || (ifr.ifr_flags |= IFF_UP, ioctl(s, SIOCSIFFLAGS, &ifr) < 0)) {
        perror("up");
        return 1;
    }
    close(s);
    printf("%s up, mtu %d\n", name, mtu);
    fflush(stdout);

    char packet[65536];
    for (;;)
        if (read(tun, packet, sizeof packet) < 0 && errno != EINTR) pause();
}
