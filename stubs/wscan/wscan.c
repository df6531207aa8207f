/*
 * Stand-in for the native scan engine wscan.dll, which can't be had here. Built by
 * src/Security.csproj into libwscan.so beside Security.exe; Mono maps DllImport("wscan.dll") to it.
 * It searches each file for a small table of signatures; the log counts files and hits and keeps
 * the threats, each also printed as one line.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct threat {
    char *file_path;
    char *class_name;
    struct threat *next;
} threat;

typedef struct {
    int file_cnt;
    int hit_cnt;
    threat *threats;
} log_man;

typedef struct {
    log_man log;
} engine;

typedef struct {
    int result;
    const char *class_name;
    int risk_level;
} scan_info;

static const struct {
    const char *bytes;
    int result;
    const char *class_name;
    int risk_level;
} signatures[] = {
    { "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*", 1, "EICAR-Test-File", 3 },
    { "WSCAN-SUSPICIOUS-TEST-FILE", 2, "Suspicious.Test-File", 2 },
};

engine *ws_create_engine(void)
{
    return calloc(1, sizeof(engine));
}

void ws_free_engine(engine *e)
{
    threat *t = e->log.threats;
    while (t) {
        threat *next = t->next;
        free(t->file_path);
        free(t->class_name);
        free(t);
        t = next;
    }
    free(e);
}

log_man *ws_get_log_man(engine *e)
{
    return &e->log;
}

int ws_log_inc_file_cnt(log_man *log)
{
    return ++log->file_cnt;
}

int ws_log_inc_hit_cnt(log_man *log)
{
    return ++log->hit_cnt;
}

threat *ws_log_make_threat(const char *file_path, const char *class_name)
{
    threat *t = calloc(1, sizeof(threat));
    t->file_path = strdup(file_path);
    t->class_name = strdup(class_name);
    return t;
}

int ws_log_add_threat(log_man *log, threat *t)
{
    t->next = log->threats;
    log->threats = t;
    printf("threat: %s %s\n", t->file_path, t->class_name);
    fflush(stdout);
    return 0;
}

/* The path comes as UTF-8 bytes. A file that can't be read gives result -1. */
scan_info *ws_scan_file(engine *e, const char *path)
{
    scan_info *info = calloc(1, sizeof(scan_info));
    FILE *f = fopen(path, "rb");
    if (!f) {
        info->result = -1;
        return info;
    }
    size_t cap = 65536, len = 0, n;
    char *data = malloc(cap);
    while ((n = fread(data + len, 1, cap - len, f)) > 0) {
        len += n;
        if (len == cap)
            data = realloc(data, cap *= 2);
    }
    fclose(f);
    for (size_t i = 0; i < sizeof(signatures) / sizeof(signatures[0]); i++) {
        if (memmem(data, len, signatures[i].bytes, strlen(signatures[i].bytes))) {
            info->result = signatures[i].result;
            info->class_name = signatures[i].class_name;
            info->risk_level = signatures[i].risk_level;
            break;
        }
    }
    free(data);
    return info;
}

void ws_free_scan_info(engine *e, scan_info *info)
{
    free(info);
}

int ws_get_scan_result(scan_info *info)
{
    return info->result;
}

const char *ws_get_class_name(scan_info *info)
{
    return info->class_name;
}

int ws_get_risk_level(scan_info *info)
{
    return info->risk_level;
}
