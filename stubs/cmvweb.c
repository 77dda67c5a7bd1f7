/*
 * KMLビューア (CMVWEB) の代替 (Mono 用スタブ)
 * 渡された文書を開き、終了 (SIGTERM) されるまで待つ。文書は変更しない。
 * プロセス名は TgtFile.GetFileStat が確認する名前 (cmvweb)。
 */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char *argv[])
{
    FILE *fp;
    char *p;

    if (argc < 2) return 1;
    for (p = argv[1]; *p; p++) if (*p == '\\') *p = '/';
    if ((fp = fopen(argv[1], "rb")) == NULL) {
        perror(argv[1]);
        return 1;
    }
    printf("cmvweb: %s\n", argv[1]);
    fflush(stdout);
    for (;;) pause();
}
