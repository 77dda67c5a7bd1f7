/*
 * Windows API の代替 (Mono 用スタブ)
 * KERNEL32 GetPrivateProfileString と shell32 FindExecutable の代わり。
 * WizTmpUp.exe.config の dllmap で kernel32.dll / shell32.dll をこのライブラリに割り当てる。
 * FindExecutable は Windows のファイル関連付けの代わりに、ライブラリと同じフォルダの
 * assoc.ini [Assoc] セクション (拡張子=プログラム) を参照する。
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* 前後の空白を除く */
static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* INIファイル読み込み: 値が見つかれば1 */
static int read_ini(const char *app, const char *key, const char *file, char *val, size_t vsize)
{
    char path[4096], line[4096], *p, *k;
    int insec = 0, found = 0;
    FILE *fp;

    snprintf(path, sizeof(path), "%s", file);
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    if ((fp = fopen(path, "r")) == NULL) return 0;
    while (!found && fgets(line, sizeof(line), fp)) {
        k = trim(line);
        if (*k == '[') {
            if ((p = strchr(k, ']')) != NULL) *p = '\0';
            insec = strcasecmp(trim(k + 1), app) == 0;
        } else if (insec && (p = strchr(k, '=')) != NULL) {
            *p = '\0';
            if (strcasecmp(trim(k), key) == 0) {
                snprintf(val, vsize, "%s", trim(p + 1));
                found = 1;
            }
        }
    }
    fclose(fp);
    return found;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
                                     char *buf, unsigned int size, const char *file)
{
    char val[4096];
    size_t n;

    if (size == 0) return 0;
    if (!read_ini(app, key, file, val, sizeof(val)))
        snprintf(val, sizeof(val), "%s", def ? def : "");
    n = strlen(val);
    if (n > size - 1) n = size - 1;
    memcpy(buf, val, n);
    buf[n] = '\0';
    return (unsigned int)n;
}

int FindExecutable(const char *file, const char *dir, char *result)
{
    char libdir[4096], ini[4096], prog[4096];
    const char *ext = NULL, *p;
    Dl_info info;

    (void)dir;
    result[0] = '\0';
    for (p = file; *p; p++) {
        if (*p == '/' || *p == '\\') ext = NULL;
        else if (*p == '.') ext = p;
    }
    if (ext == NULL || !dladdr((void *)FindExecutable, &info)) return 31;
    snprintf(libdir, sizeof(libdir), "%s", info.dli_fname);
    *(strrchr(libdir, '/') ? strrchr(libdir, '/') + 1 : libdir) = '\0';
    snprintf(ini, sizeof(ini), "%sassoc.ini", libdir);
    if (!read_ini("Assoc", ext, ini, prog, sizeof(prog)) || prog[0] == '\0') return 31;
    /* 結果バッファは MAX_PATH 未満 */
    snprintf(result, 255, "%s%s", prog[0] == '/' ? "" : libdir, prog);
    return 42;
}
