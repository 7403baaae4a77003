/*
 * Stands in for the native redirection library (imrsdk.dll / imrsdk_x64.dll) that RedirectionImpl
 * calls through x32NativeMethods and x64NativeMethods: the entry points those classes declare and
 * RedirectionImpl calls, cdecl, results as IMRResult values. The build compiles it with gcc next to
 * the assemblies (imrsdk.targets): libimrsdk_x64.so in a 64-bit process, libimrsdk.so in a 32-bit
 * one, the names Mono loads for "imrsdk_x64.dll" and "imrsdk.dll".
 *
 * It opens SOL and IDE-R sessions to the stand-in device's redirection port
 * (stubs/AmtDevice/RedirectionPort.cs), one connection per session, with frames of
 *   u8 type | u32 payload length (little endian) | payload
 * over the transport RedirectionImpl hands it: the four alternate-transport callbacks given to
 * IMR_InitEx (open, close, receive, send; RedirectionImpl makes the connection, and hands each
 * received chunk over inside IMR_ReadyReadSock), or, after IMR_Init, a TCP socket of its own to the
 * client's address on port 16994, read without a thread while a call waits for a reply and in
 * IMR_SOLReceiveText and IMR_IDERGetSessionStatistics. Replies are awaited on one mutex and
 * condition variable.
 *
 * SOL: IMR_SOLSendText sends the text, the text the device sends is kept for IMR_SOLReceiveText.
 * IDE-R: the device's read requests are answered from the floppy (drive 0) and CD (drive 1) image
 * files named at open, and counted for IMR_IDERGetSessionStatistics.
 */
#include <errno.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
/* The callbacks are StdCall delegates: that differs from cdecl on 32-bit x86 only. */
#if defined(__i386__)
#define CALLBACK __attribute__((stdcall))
#else
#define CALLBACK
#endif

/* IMRResult values. */
enum
{
    RES_OK = 0,
    RES_INVALID_PARAMETER = 2,
    RES_NOT_INITIALIZED = 3,
    RES_MEMALLOC_FAILED = 5,
    RES_CLIENT_NOT_FOUND = 7,
    RES_SESSION_ALREADY_OPEN = 11,
    RES_SESSION_CLOSED = 12,
    RES_SOCKET_ERROR = 13,
    RES_TIMEOUT = 18,
    RES_MALFORMED_PACKET = 19,
    RES_AUTH_FAILED = 25,
    RES_SESSION_IN_USE = 27,
    RES_TLS_CONNECTION_FAILED = 32
};

/* Frame types, shared with the device. */
enum
{
    F_HELLO = 1,
    F_HELLO_REPLY = 2,
    F_CLOSE = 3,
    F_SOL_DATA = 10,
    F_IDER_STATE = 20,
    F_IDER_STATE_REPLY = 21,
    F_IDER_READ = 22,
    F_IDER_DATA = 23
};

enum { KIND_SOL = 1, KIND_IDER = 2 };

/* IDE-R statistics, in the order of the 40-byte block IMR_IDERGetSessionStatistics writes. */
enum
{
    ST_ERROR_STATE, ST_DATA_TRANSFER, ST_NUM_REOPEN, ST_NUM_ERROR, ST_NUM_RESET,
    ST_LAST_CMD_LENGTH, ST_DATA_SENT, ST_DATA_RECEIVED, ST_PACKETS_SENT, ST_PACKETS_RECEIVED, ST_COUNT
};

#define MAX_CLIENTS 64
#define MAX_FRAME (1u << 20)
#define CHUNK 4096
#define REPLY_TIMEOUT_MS 5000
#define REDIRECTION_PORT "16994"

typedef int (CALLBACK *open_fn)(uint32_t clientId, uint32_t conId);
typedef int (CALLBACK *close_fn)(uint32_t conId);
typedef int (CALLBACK *receive_fn)(uint8_t *buffer, uint32_t *length, uint32_t conId);
typedef int (CALLBACK *send_fn)(uint8_t *buffer, uint32_t length, uint32_t conId);

typedef struct
{
    uint8_t *data;
    size_t len, cap;
} bytes;

typedef struct
{
    int kind;
    int open;            /* the device accepted the session */
    int ended;           /* the device ended it, or its connection failed */
    int result;          /* what a waiting call returns once it ended */
    int connected;
    uint32_t con;        /* callback mode */
    int fd;              /* direct mode */
    bytes rx;            /* frames being assembled */
    bytes text;          /* SOL text received */
    int hello;           /* HELLO_REPLY status, -1 before it came */
    int state_reply;     /* IDER_STATE_REPLY value, -1 before it came */
    FILE *drive[2];      /* floppy, CD */
    uint32_t stats[ST_COUNT];
} session;

typedef struct
{
    int used;
    uint32_t id;
    int32_t type;
    char ip[128];
    uint8_t guid[16];
    session sessions[2]; /* SOL, IDE-R */
} client;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int initialized;
static open_fn cb_open;
static close_fn cb_close;
static receive_fn cb_receive;
static send_fn cb_send;
static client clients[MAX_CLIENTS];
static uint32_t next_client_id = 1;
static uint32_t next_con_id = 1;
static char client_certificate[256];
static int accept_self_signed;

static int append(bytes *b, const uint8_t *data, size_t len)
{
    if (b->len + len > b->cap)
    {
        size_t cap = b->cap ? b->cap : 256;
        while (cap < b->len + len)
            cap *= 2;
        uint8_t *grown = realloc(b->data, cap);
        if (grown == NULL)
            return -1;
        b->data = grown;
        b->cap = cap;
    }
    memcpy(b->data + b->len, data, len);
    b->len += len;
    return 0;
}

static void consume(bytes *b, size_t len)
{
    memmove(b->data, b->data + len, b->len - len);
    b->len -= len;
}

static void release(bytes *b)
{
    free(b->data);
    b->data = NULL;
    b->len = b->cap = 0;
}

static void put32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
    p[2] = (uint8_t)(v >> 16);
    p[3] = (uint8_t)(v >> 24);
}

static void put64(uint8_t *p, uint64_t v)
{
    put32(p, (uint32_t)v);
    put32(p + 4, (uint32_t)(v >> 32));
}

static uint32_t get32(const uint8_t *p)
{
    return p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static uint64_t get64(const uint8_t *p)
{
    return get32(p) | (uint64_t)get32(p + 4) << 32;
}

static client *find_client(uint32_t id)
{
    for (int i = 0; i < MAX_CLIENTS; i++)
        if (clients[i].used && clients[i].id == id)
            return &clients[i];
    return NULL;
}

/* The session that owns a callback-mode connection, or NULL. */
static session *find_connection(uint32_t con)
{
    for (int i = 0; i < MAX_CLIENTS; i++)
        for (int k = 0; k < 2; k++)
            if (clients[i].used && clients[i].sessions[k].connected && clients[i].sessions[k].con == con)
                return &clients[i].sessions[k];
    return NULL;
}

static int callback_mode(void)
{
    return cb_open != NULL;
}

static void disconnect(session *s)
{
    if (!s->connected)
        return;
    s->connected = 0;
    if (callback_mode())
        cb_close(s->con);
    else
        close(s->fd);
    s->rx.len = 0;
}

/* The session ended without a close from the caller: calls waiting on it return `result`. */
static void end(session *s, int result)
{
    s->ended = 1;
    s->result = result;
    disconnect(s);
    pthread_cond_broadcast(&changed);
}

static int send_frame(session *s, uint8_t type, const uint8_t *payload, uint32_t len)
{
    if (!s->connected)
        return RES_SESSION_CLOSED;
    uint8_t *frame = malloc(5 + (size_t)len);
    if (frame == NULL)
        return RES_MEMALLOC_FAILED;
    frame[0] = type;
    put32(frame + 1, len);
    if (len > 0)
        memcpy(frame + 5, payload, len);
    int ok = 1;
    if (callback_mode())
    {
        ok = cb_send(frame, 5 + len, s->con) == 0;
    }
    else
    {
        size_t sent = 0;
        while (ok && sent < 5 + (size_t)len)
        {
            ssize_t n = send(s->fd, frame + sent, 5 + (size_t)len - sent, MSG_NOSIGNAL);
            if (n < 0 && errno == EINTR)
                continue;
            ok = n > 0;
            if (ok)
                sent += (size_t)n;
        }
    }
    free(frame);
    if (s->kind == KIND_IDER && type >= F_IDER_STATE && ok)
        s->stats[ST_PACKETS_SENT]++;
    return ok ? RES_OK : RES_SOCKET_ERROR;
}

/* Answers a read request of the device from the image file of the drive. */
static int answer_read(session *s, uint8_t drive, uint64_t offset, uint32_t length)
{
    s->stats[ST_LAST_CMD_LENGTH] = length;
    s->stats[ST_DATA_TRANSFER] = 1;
    uint8_t *payload = malloc(9 + (size_t)length);
    if (payload == NULL)
        return -1;
    payload[0] = drive;
    put64(payload + 1, offset);
    size_t n = 0;
    if (fseeko(s->drive[drive], (off_t)offset, SEEK_SET) == 0)
        n = fread(payload + 9, 1, length, s->drive[drive]);
    int rc = send_frame(s, F_IDER_DATA, payload, (uint32_t)(9 + n));
    free(payload);
    if (rc == RES_OK)
        s->stats[ST_DATA_SENT] += (uint32_t)n;
    s->stats[ST_DATA_TRANSFER] = 0;
    return rc == RES_OK ? 0 : -1;
}

/* Acts on one frame from the device; -1 for a frame this session does not expect. */
static int handle(session *s, uint8_t type, const uint8_t *p, uint32_t len)
{
    if (s->kind == KIND_IDER && type >= F_IDER_STATE)
        s->stats[ST_PACKETS_RECEIVED]++;
    switch (type)
    {
    case F_HELLO_REPLY:
        if (len != 1 || s->open)
            return -1;
        s->hello = p[0];
        return 0;
    case F_CLOSE:
        end(s, RES_SESSION_CLOSED);
        return 0;
    case F_SOL_DATA:
        if (s->kind != KIND_SOL || !s->open)
            return -1;
        return append(&s->text, p, len);
    case F_IDER_STATE_REPLY:
        if (s->kind != KIND_IDER || len != 1)
            return -1;
        s->state_reply = p[0];
        return 0;
    case F_IDER_READ:
        if (s->kind != KIND_IDER || !s->open || len != 13 || p[0] > 1 || get32(p + 9) > MAX_FRAME - 9)
            return -1;
        return answer_read(s, p[0], get64(p + 1), get32(p + 9));
    default:
        return -1;
    }
}

/* Adds received bytes and acts on every complete frame. */
static void feed(session *s, const uint8_t *data, size_t len)
{
    if (append(&s->rx, data, len) != 0)
    {
        end(s, RES_MEMALLOC_FAILED);
        return;
    }
    while (s->connected && s->rx.len >= 5)
    {
        uint32_t plen = get32(s->rx.data + 1);
        if (plen > MAX_FRAME)
        {
            s->stats[ST_ERROR_STATE] = 1;
            s->stats[ST_NUM_ERROR]++;
            end(s, RES_MALFORMED_PACKET);
            return;
        }
        if (s->rx.len < 5 + (size_t)plen)
            break;
        uint8_t type = s->rx.data[0];
        uint8_t *payload = malloc(plen ? plen : 1);
        if (payload == NULL)
        {
            end(s, RES_MEMALLOC_FAILED);
            return;
        }
        memcpy(payload, s->rx.data + 5, plen);
        consume(&s->rx, 5 + (size_t)plen);
        int rc = handle(s, type, payload, plen);
        free(payload);
        if (rc != 0)
        {
            s->stats[ST_ERROR_STATE] = 1;
            s->stats[ST_NUM_ERROR]++;
            end(s, RES_MALFORMED_PACKET);
            return;
        }
    }
    pthread_cond_broadcast(&changed);
}

/* Direct mode: reads what the socket holds now, without waiting. */
static void pump(session *s)
{
    uint8_t buffer[CHUNK];
    while (s->connected && !callback_mode())
    {
        ssize_t n = recv(s->fd, buffer, sizeof buffer, MSG_DONTWAIT);
        if (n > 0)
            feed(s, buffer, (size_t)n);
        else if (n == 0 || (errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR))
            end(s, RES_SESSION_CLOSED);
        else
            break;
    }
}

/* Waits, with the lock held, until *field was set by a reply. */
static int await(session *s, int *field)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += REPLY_TIMEOUT_MS / 1000;
    for (;;)
    {
        if (*field != -1)
            return RES_OK;
        if (s->ended || !s->connected)
            return s->result ? s->result : RES_SESSION_CLOSED;
        if (callback_mode())
        {
            if (pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT && *field == -1)
                return RES_TIMEOUT;
        }
        else
        {
            struct timespec now;
            clock_gettime(CLOCK_REALTIME, &now);
            long left = (deadline.tv_sec - now.tv_sec) * 1000 + (deadline.tv_nsec - now.tv_nsec) / 1000000;
            if (left <= 0)
                return RES_TIMEOUT;
            struct pollfd p = { s->fd, POLLIN, 0 };
            pthread_mutex_unlock(&lock);
            poll(&p, 1, left < 50 ? (int)left : 50);
            pthread_mutex_lock(&lock);
            pump(s);
        }
    }
}

/* Ends a session at the caller's request: tells the device, drops the connection and the files. */
static void close_session(session *s)
{
    if (s->open && !s->ended)
        send_frame(s, F_CLOSE, NULL, 0);
    disconnect(s);
    for (int d = 0; d < 2; d++)
    {
        if (s->drive[d] != NULL)
            fclose(s->drive[d]);
        s->drive[d] = NULL;
    }
    release(&s->rx);
    release(&s->text);
    s->open = s->ended = 0;
    pthread_cond_broadcast(&changed);
}

static int connect_direct(client *c, int *fd)
{
    struct addrinfo hints, *found, *a;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(c->ip, REDIRECTION_PORT, &hints, &found) != 0)
        return RES_SOCKET_ERROR;
    *fd = -1;
    for (a = found; a != NULL && *fd < 0; a = a->ai_next)
    {
        *fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (*fd >= 0 && connect(*fd, a->ai_addr, a->ai_addrlen) != 0)
        {
            close(*fd);
            *fd = -1;
        }
    }
    freeaddrinfo(found);
    if (*fd < 0)
        return RES_SOCKET_ERROR;
    int one = 1;
    setsockopt(*fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    return RES_OK;
}

/* Connects, sends HELLO with the credentials of the parameter block and waits for the answer. */
static int open_session(client *c, session *s, int kind, const uint8_t *params)
{
    s->kind = kind;
    s->hello = s->state_reply = -1;
    s->result = 0;
    s->ended = 0;
    memset(s->stats, 0, sizeof s->stats);
    if (callback_mode())
    {
        s->con = next_con_id++;
        s->connected = 1;
        if (cb_open(c->id, s->con) != 0)
        {
            s->connected = 0;
            return RES_SOCKET_ERROR;
        }
    }
    else
    {
        if (c->type != 1)
            return RES_TLS_CONNECTION_FAILED;
        int rc = connect_direct(c, &s->fd);
        if (rc != RES_OK)
            return rc;
        s->connected = 1;
    }

    /* Parameter block: user[257] at 4, password[128] at 261; a full field has no NUL. */
    size_t user = strnlen((const char *)params + 4, 257), password = strnlen((const char *)params + 261, 128);
    uint8_t hello[1 + 2 + 257 + 2 + 128];
    size_t n = 0;
    hello[n++] = (uint8_t)kind;
    hello[n++] = (uint8_t)user;
    hello[n++] = (uint8_t)(user >> 8);
    memcpy(hello + n, params + 4, user);
    n += user;
    hello[n++] = (uint8_t)password;
    hello[n++] = (uint8_t)(password >> 8);
    memcpy(hello + n, params + 261, password);
    n += password;
    int rc = send_frame(s, F_HELLO, hello, (uint32_t)n);
    if (rc == RES_OK)
        rc = await(s, &s->hello);
    if (rc == RES_OK && s->hello != 0)
        rc = s->hello == 1 ? RES_AUTH_FAILED : RES_SESSION_IN_USE;
    if (rc != RES_OK)
    {
        disconnect(s);
        release(&s->rx);
        return rc;
    }
    s->open = 1;
    return RES_OK;
}

/* Takes the lock and finds the client; on failure returns the code with the lock released. */
static int enter(uint32_t id, client **c)
{
    pthread_mutex_lock(&lock);
    if (!initialized)
    {
        pthread_mutex_unlock(&lock);
        return RES_NOT_INITIALIZED;
    }
    *c = find_client(id);
    if (*c == NULL)
    {
        pthread_mutex_unlock(&lock);
        return RES_CLIENT_NOT_FOUND;
    }
    return RES_OK;
}

static int leave(int rc)
{
    pthread_mutex_unlock(&lock);
    return rc;
}

static void drop_all(void)
{
    for (int i = 0; i < MAX_CLIENTS; i++)
    {
        if (!clients[i].used)
            continue;
        close_session(&clients[i].sessions[0]);
        close_session(&clients[i].sessions[1]);
        clients[i].used = 0;
    }
}

static int init(uint16_t *version, void **callbacks)
{
    pthread_mutex_lock(&lock);
    drop_all();
    cb_open = NULL;
    cb_close = NULL;
    cb_receive = NULL;
    cb_send = NULL;
    if (callbacks != NULL)
    {
        cb_open = (open_fn)callbacks[0];
        cb_close = (close_fn)callbacks[1];
        cb_receive = (receive_fn)callbacks[2];
        cb_send = (send_fn)callbacks[3];
    }
    if (version != NULL)
    {
        version[0] = 1;
        version[1] = 0;
    }
    initialized = 1;
    return leave(RES_OK);
}

EXPORT int IMR_Init(uint16_t *version, const char *ini)
{
    (void)ini;
    return init(version, NULL);
}

EXPORT int IMR_InitEx(uint16_t *version, const char *ini, void **callbacks)
{
    (void)ini;
    if (callbacks == NULL || !callbacks[0] || !callbacks[1] || !callbacks[2] || !callbacks[3])
        return RES_INVALID_PARAMETER;
    return init(version, callbacks);
}

EXPORT int IMR_Close(void)
{
    pthread_mutex_lock(&lock);
    drop_all();
    initialized = 0;
    return leave(RES_OK);
}

/* One chunk is ready on a callback-mode connection: take it through the receive callback. */
EXPORT int IMR_ReadyReadSock(uint32_t con)
{
    pthread_mutex_lock(&lock);
    if (!initialized || cb_receive == NULL)
        return leave(RES_NOT_INITIALIZED);
    uint8_t buffer[CHUNK];
    uint32_t len = sizeof buffer;
    int rc = cb_receive(buffer, &len, con);
    session *s = find_connection(con);
    if (s != NULL && rc == 0)
    {
        if (len == 0)
            end(s, RES_SESSION_CLOSED);
        else
            feed(s, buffer, len);
    }
    return leave(RES_OK);
}

EXPORT int IMR_AddClient(int32_t type, const char *ip, const uint8_t *guid, uint32_t *id)
{
    pthread_mutex_lock(&lock);
    if (!initialized)
        return leave(RES_NOT_INITIALIZED);
    if (ip == NULL || id == NULL)
        return leave(RES_INVALID_PARAMETER);
    for (int i = 0; i < MAX_CLIENTS; i++)
    {
        if (clients[i].used)
            continue;
        client *c = &clients[i];
        memset(c, 0, sizeof *c);
        c->used = 1;
        c->id = next_client_id++;
        c->type = type;
        strncpy(c->ip, ip, sizeof c->ip - 1);
        if (guid != NULL)
            memcpy(c->guid, guid, 16);
        *id = c->id;
        return leave(RES_OK);
    }
    return leave(RES_MEMALLOC_FAILED);
}

EXPORT int IMR_RemoveClient(uint32_t id)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    close_session(&c->sessions[0]);
    close_session(&c->sessions[1]);
    c->used = 0;
    return leave(RES_OK);
}

EXPORT int IMR_GetAllClients(uint32_t *list, int32_t *size)
{
    pthread_mutex_lock(&lock);
    if (!initialized)
        return leave(RES_NOT_INITIALIZED);
    if (size == NULL)
        return leave(RES_INVALID_PARAMETER);
    int count = 0;
    for (int i = 0; i < MAX_CLIENTS; i++)
    {
        if (!clients[i].used)
            continue;
        if (list != NULL)
            list[count] = clients[i].id;
        count++;
    }
    *size = count;
    return leave(RES_OK);
}

/* 148 bytes: i32 type at 0, the address at 4 (NUL-terminated), the GUID at 132. */
EXPORT int IMR_GetClientInfo(uint32_t id, uint8_t *info)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    if (info == NULL)
        return leave(RES_INVALID_PARAMETER);
    memset(info, 0, 148);
    memcpy(info, &c->type, 4);
    memcpy(info + 4, c->ip, strnlen(c->ip, 127));
    memcpy(info + 132, c->guid, 16);
    return leave(RES_OK);
}

/* Options: 0 link preference and 1000 certificate check, each with the value 1. */
EXPORT int IMR_SetOpt(uint32_t id, int32_t option, const uint8_t *value, int32_t length)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    int known = (option == 0 || option == 1000) && value != NULL && length >= 1 && value[0] == 1;
    return leave(known ? RES_OK : RES_INVALID_PARAMETER);
}

EXPORT int IMR_SetClientCertificate(const char *commonName)
{
    pthread_mutex_lock(&lock);
    client_certificate[0] = 0;
    if (commonName != NULL)
        strncpy(client_certificate, commonName, sizeof client_certificate - 1);
    return leave(RES_OK);
}

EXPORT int IMR_SetAcceptSelfSignedCertificate(int32_t accept)
{
    pthread_mutex_lock(&lock);
    accept_self_signed = accept != 0;
    return leave(RES_OK);
}

EXPORT int IMR_SOLOpenTCPSessionEx(uint32_t id, const uint8_t *params, const uint16_t *timeouts, void *loopback)
{
    (void)timeouts;
    (void)loopback;
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[0];
    if (params == NULL)
        return leave(RES_INVALID_PARAMETER);
    if (s->open && !s->ended)
        return leave(RES_SESSION_ALREADY_OPEN);
    close_session(s);
    return leave(open_session(c, s, KIND_SOL, params));
}

EXPORT int IMR_SOLSendText(uint32_t id, const uint8_t *data, int32_t length)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[0];
    if (!s->open || s->ended)
        return leave(RES_SESSION_CLOSED);
    if (length < 0 || (data == NULL && length > 0) || (uint32_t)length > MAX_FRAME)
        return leave(RES_INVALID_PARAMETER);
    return leave(send_frame(s, F_SOL_DATA, data, (uint32_t)length));
}

/* Non-blocking: moves at most *length received bytes and sets *length (0 when none came). */
EXPORT int IMR_SOLReceiveText(uint32_t id, uint8_t *buffer, int32_t *length)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[0];
    if (buffer == NULL || length == NULL || *length < 0)
        return leave(RES_INVALID_PARAMETER);
    if (!s->open)
        return leave(RES_SESSION_CLOSED);
    pump(s);
    size_t n = s->text.len < (size_t)*length ? s->text.len : (size_t)*length;
    *length = (int32_t)n;
    if (n == 0)
        return leave(s->ended ? RES_SESSION_CLOSED : RES_OK);
    memcpy(buffer, s->text.data, n);
    consume(&s->text, n);
    return leave(RES_OK);
}

/* A session the device ended is cleaned up too, and reported as closed already (12). */
EXPORT int IMR_SOLCloseSession(uint32_t id)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[0];
    if (!s->open)
        return leave(RES_SESSION_CLOSED);
    rc = s->ended ? RES_SESSION_CLOSED : RES_OK;
    close_session(s);
    return leave(rc);
}

/* drive0 is the floppy image, drive1 the CD image. */
EXPORT int IMR_IDEROpenTCPSessionEx(uint32_t id, const uint8_t *params, const uint16_t *timeouts,
                                    const char *drive0, const char *drive1)
{
    (void)timeouts;
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[1];
    if (params == NULL || drive0 == NULL || drive1 == NULL)
        return leave(RES_INVALID_PARAMETER);
    if (s->open && !s->ended)
        return leave(RES_SESSION_ALREADY_OPEN);
    close_session(s);
    s->drive[0] = fopen(drive0, "rb");
    s->drive[1] = fopen(drive1, "rb");
    if (s->drive[0] == NULL || s->drive[1] == NULL)
    {
        close_session(s);
        return leave(RES_INVALID_PARAMETER);
    }
    rc = open_session(c, s, KIND_IDER, params);
    if (rc != RES_OK)
        close_session(s);
    return leave(rc);
}

/* cmd: i32 operation (0 enable, 1 disable, 2 nothing), i32 timing, ...; result[0] = 1 on success. */
EXPORT int IMR_IDERSetDeviceState(uint32_t id, const uint8_t *cmd, int32_t *result)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[1];
    if (cmd == NULL || result == NULL)
        return leave(RES_INVALID_PARAMETER);
    if (!s->open || s->ended)
        return leave(RES_SESSION_CLOSED);
    s->state_reply = -1;
    rc = send_frame(s, F_IDER_STATE, cmd, 8);
    if (rc == RES_OK)
        rc = await(s, &s->state_reply);
    if (rc != RES_OK)
        return leave(rc);
    result[0] = s->state_reply;
    result[1] = 0;
    return leave(RES_OK);
}

/* Ten little-endian u32 values, in the order of the ST_ constants. */
EXPORT int IMR_IDERGetSessionStatistics(uint32_t id, uint8_t *out)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[1];
    if (out == NULL)
        return leave(RES_INVALID_PARAMETER);
    if (s->open)
        pump(s);
    if (!s->open || s->ended)
        return leave(RES_SESSION_CLOSED);
    for (int i = 0; i < ST_COUNT; i++)
        put32(out + 4 * i, s->stats[i]);
    return leave(RES_OK);
}

/* A session the device ended is cleaned up too, and reported as closed already (12). */
EXPORT int IMR_IDERCloseSession(uint32_t id)
{
    client *c;
    int rc = enter(id, &c);
    if (rc != RES_OK)
        return rc;
    session *s = &c->sessions[1];
    if (!s->open)
        return leave(RES_SESSION_CLOSED);
    rc = s->ended ? RES_SESSION_CLOSED : RES_OK;
    close_session(s);
    return leave(rc);
}
