/*
 * Stand-in for Windows: the advapi32, kernel32, wtsapi32, iphlpapi and groups DLL calls that hb and
 * the service make through P/Invoke, for machines that have no Windows. Mono reaches it through the
 * <dllmap> lines of the mono.config that the Makefile writes.
 *
 * Every answer comes from the file named by WIN32_STANDIN_DATA, one entry a line, fields separated
 * by ':' (lines of other kinds are ignored):
 *   account:DOMAIN:login:upn:password:DOMAIN\Group1,DOMAIN\Group2
 *   session:id:login:DOMAIN:client name
 * What Windows is asked to do (log a session off, start a program) is appended as one line to the
 * file named by WIN32_STANDIN_LOG. The TCP table is read from /proc/net/tcp.
 */
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <arpa/inet.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332
#define SID_LENGTH 28
#define FIRST_RID 1000
#define TOKEN_BASE 0x10000
#define MAX_FIELDS 6

typedef uint16_t wchar; /* a UTF-16 unit: CharSet.Unicode strings */

static char line[1024];
static char *fields[MAX_FIELDS];

/* Reads the next entry of the given kind into fields; 0 at the end of the file. */
static int next_entry(FILE *file, const char *kind)
{
    while (file && fgets(line, sizeof line, file)) {
        char *rest = line;
        int count = 0;
        line[strcspn(line, "\r\n")] = '\0';
        while (count < MAX_FIELDS && rest)
            fields[count++] = strsep(&rest, ":");
        while (count < MAX_FIELDS)
            fields[count++] = "";
        if (strcmp(fields[0], kind) == 0)
            return 1;
    }
    return 0;
}

static FILE *open_data(void)
{
    const char *path = getenv("WIN32_STANDIN_DATA");
    return path ? fopen(path, "r") : NULL;
}

/*
 * Finds an account by "DOMAIN\login", UPN or login, in the given domain ("." or "" is this machine,
 * NULL any), without case. Its number gives its SID's last part.
 */
static int find_account(const char *name, const char *domain, int *rid)
{
    char host[256] = "";
    const char *slash = strchr(name, '\\');
    size_t domain_length = 0;
    int number = FIRST_RID, found = 0;
    FILE *file = open_data();

    gethostname(host, sizeof host);
    if (slash) {
        domain_length = slash - name;
        domain = name;
        name = slash + 1;
    } else if (domain && (domain[0] == '\0' || strcmp(domain, ".") == 0)) {
        domain = host;
    }
    if (domain && !slash)
        domain_length = strlen(domain);
    while (!found && next_entry(file, "account")) {
        number++;
        if (strchr(name, '@'))
            found = strcasecmp(fields[3], name) == 0;
        else
            found = strcasecmp(fields[2], name) == 0 && (!domain
                || (strlen(fields[1]) == domain_length && strncasecmp(fields[1], domain, domain_length) == 0));
    }
    if (file)
        fclose(file);
    if (rid)
        *rid = number;
    return found;
}

static int find_account_by_rid(int rid)
{
    int number = FIRST_RID, found = 0;
    FILE *file = open_data();
    while (!found && next_entry(file, "account"))
        found = ++number == rid;
    if (file)
        fclose(file);
    return found;
}

static int find_session(unsigned id)
{
    int found = 0;
    FILE *file = open_data();
    while (!found && next_entry(file, "session"))
        found = strtoul(fields[1], NULL, 10) == id;
    if (file)
        fclose(file);
    return found;
}

static void record(const char *format, ...)
{
    const char *path = getenv("WIN32_STANDIN_LOG");
    FILE *file = path ? fopen(path, "a") : NULL;
    va_list arguments;
    if (!file)
        return;
    va_start(arguments, format);
    vfprintf(file, format, arguments);
    va_end(arguments);
    fputc('\n', file);
    fclose(file);
}

static void from_utf16(const wchar *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        wchar c = *text;
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xC0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3F);
        } else {
            out[n++] = 0xE0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        }
    }
    out[n] = '\0';
}

static void to_utf16(const char *text, wchar *out)
{
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        if (*s < 0x80) {
            *out++ = *s++;
        } else if (*s < 0xE0 && s[1]) {
            *out++ = (*s & 0x1F) << 6 | (s[1] & 0x3F);
            s += 2;
        } else if (s[1] && s[2]) {
            *out++ = (*s & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F);
            s += 3;
        } else {
            s++;
        }
    }
    *out = 0;
}

/* advapi32.dll */

int LogonUser(const wchar *username, const wchar *domain, const wchar *password, int type, int provider, intptr_t *token)
{
    char name[256], domain_name[256], secret[256];
    from_utf16(username, name, sizeof name);
    from_utf16(domain, domain_name, sizeof domain_name);
    from_utf16(password, secret, sizeof secret);
    if (find_account(name, domain ? domain_name : NULL, NULL) && strcmp(fields[4], secret) == 0) {
        *token = TOKEN_BASE - 1;
        errno = 0;
        return 1;
    }
    errno = ERROR_LOGON_FAILURE;
    return 0;
}

/* Both lookups answer ERROR_INSUFFICIENT_BUFFER with the needed sizes while a buffer is short. */
int LookupAccountName(const char *system, const char *account, uint8_t *sid, int *sid_length, char *domain, int *domain_length, int *use)
{
    static const uint8_t prefix[] = { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 0xE8, 3, 0, 0, 0xE8, 3, 0, 0, 0xE8, 3, 0, 0 };
    int rid;
    if (!account || !find_account(account, NULL, &rid)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (!sid || *sid_length < SID_LENGTH || !domain || *domain_length <= (int)strlen(fields[1])) {
        *sid_length = SID_LENGTH;
        *domain_length = strlen(fields[1]) + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(sid, prefix, sizeof prefix);
    memcpy(sid + sizeof prefix, &rid, 4);
    strcpy(domain, fields[1]);
    *sid_length = SID_LENGTH;
    *domain_length = strlen(fields[1]);
    *use = 1;
    return 1;
}

int LookupAccountSid(const char *system, const uint8_t *sid, char *name, int *name_length, char *domain, int *domain_length, int *use)
{
    int rid = 0;
    if (sid)
        memcpy(&rid, sid + SID_LENGTH - 4, 4);
    if (!find_account_by_rid(rid)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (!name || !domain || *name_length <= (int)strlen(fields[2]) || *domain_length <= (int)strlen(fields[1])) {
        *name_length = strlen(fields[2]) + 1;
        *domain_length = strlen(fields[1]) + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(name, fields[2]);
    strcpy(domain, fields[1]);
    *name_length = strlen(fields[2]);
    *domain_length = strlen(fields[1]);
    *use = 1;
    return 1;
}

typedef struct {
    intptr_t process;
    intptr_t thread;
    uint32_t process_id;
    uint32_t thread_id;
} PROCESS_INFORMATION;

int CreateProcessAsUser(intptr_t token, const char *application, const char *command_line, void *process_attributes,
    void *thread_attributes, int inherit_handles, unsigned flags, void *environment, const char *directory,
    void *startup_info, PROCESS_INFORMATION *information)
{
    if (token <= TOKEN_BASE || !find_session(token - TOKEN_BASE)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    record("start %ld %s", (long)(token - TOKEN_BASE), command_line ? command_line : application);
    information->process = information->thread = token;
    information->process_id = information->thread_id = 0;
    return 1;
}

/* kernel32.dll */

int CloseHandle(intptr_t handle)
{
    return 1;
}

int IsWow64Process(intptr_t process, int *wow64)
{
    *wow64 = 0;
    return 1;
}

/* wtsapi32.dll */

int WTSQuerySessionInformation(intptr_t server, unsigned session_id, int info_class, char **buffer, unsigned *bytes)
{
    int field = info_class == 5 ? 2 : info_class == 7 ? 3 : info_class == 10 ? 4 : 0;
    if (!field || !find_session(session_id))
        return 0;
    *buffer = strdup(fields[field]);
    *bytes = strlen(fields[field]) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSLogoffSession(intptr_t server, unsigned session_id, int wait)
{
    if (!find_session(session_id))
        return 0;
    record("logoff %u", session_id);
    return 1;
}

int WTSQueryUserToken(unsigned session_id, intptr_t *token)
{
    if (!find_session(session_id)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *token = TOKEN_BASE + session_id;
    return 1;
}

/* groups.dll and groups_x64.dll: the account's groups, one a line. */

int GetGroupsOf(wchar *groups, const wchar *login)
{
    char name[256];
    char *group;
    from_utf16(login, name, sizeof name);
    if (!find_account(name, NULL, NULL))
        return 0;
    for (group = fields[5]; (group = strchr(group, ',')); )
        *group = '\n';
    to_utf16(fields[5], groups);
    return 1;
}

/* iphlpapi.dll: the IPv4 TCP table with owning processes, from /proc/net/tcp. */

typedef struct {
    uint32_t state;
    uint32_t local_address;
    uint32_t local_port;
    uint32_t remote_address;
    uint32_t remote_port;
    uint32_t owning_pid;
} MIB_TCPROW_OWNER_PID;

static uint32_t owner_of(unsigned long inode)
{
    char path[600], target[64], socket[64];
    DIR *processes = opendir("/proc"), *descriptors;
    struct dirent *process, *descriptor;
    uint32_t owner = 0;
    snprintf(socket, sizeof socket, "socket:[%lu]", inode);
    while (!owner && processes && (process = readdir(processes))) {
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        if (!(descriptors = opendir(path)))
            continue;
        while (!owner && (descriptor = readdir(descriptors))) {
            ssize_t length;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, descriptor->d_name);
            length = readlink(path, target, sizeof target - 1);
            if (length > 0 && (target[length] = '\0', strcmp(target, socket) == 0))
                owner = strtoul(process->d_name, NULL, 10);
        }
        closedir(descriptors);
    }
    if (processes)
        closedir(processes);
    return owner;
}

unsigned GetExtendedTcpTable(void *table, unsigned *size, int sort, unsigned family, int table_class, unsigned reserved)
{
    /* Linux's states (1 ESTABLISHED ... 11 CLOSING) as MIB_TCP_STATE values (5 ESTAB ...). */
    static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    char text[512];
    unsigned count = 0, needed;
    MIB_TCPROW_OWNER_PID *row = (MIB_TCPROW_OWNER_PID *)((uint32_t *)table + 1);
    FILE *file = fopen("/proc/net/tcp", "r");

    while (file && fgets(text, sizeof text, file))
        count++;
    count = count > 0 ? count - 1 : 0;
    needed = sizeof(uint32_t) + count * sizeof(MIB_TCPROW_OWNER_PID);
    if (!table || *size < needed) {
        *size = needed;
        if (file)
            fclose(file);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    count = 0;
    if (file) {
        rewind(file);
        fgets(text, sizeof text, file);
        while (fgets(text, sizeof text, file) && count < (*size - sizeof(uint32_t)) / sizeof *row) {
            unsigned local_address, local_port, remote_address, remote_port, state;
            unsigned long inode;
            if (sscanf(text, "%*d: %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu", &local_address, &local_port,
                    &remote_address, &remote_port, &state, &inode) != 6)
                continue;
            row[count].state = state < 12 ? states[state] : 0;
            row[count].local_address = local_address;
            row[count].local_port = htons(local_port);
            row[count].remote_address = remote_address;
            row[count].remote_port = htons(remote_port);
            row[count].owning_pid = owner_of(inode);
            count++;
        }
        fclose(file);
    }
    *(uint32_t *)table = count;
    return 0;
}
