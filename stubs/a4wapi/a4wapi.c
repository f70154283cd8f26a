/*
 * Stand-in for a4wapi.dll, the ERP's native API, which cannot be had on this machine.
 * It exports the functions that the library's wrappers declare (orgs, users, tokens, ISAM)
 * and does their work over plain files in the folder named by the environment variable
 * A4WAPI_DATA:
 *   users   a line a user: UserID|UserName|AccountType|AccountStatus|LanguageID|Password|
 *           AuthMethod|Phone|Email1|Email2|Domain|WindowsUserID|WindowsPassword
 *   logins  SQL logins, Login|Password a line
 *   orgs    the org records as the bytes of OrgStruct, kept in order of org ID
 * ISAM files are read by the path given: a 2-byte little-endian record length, then the
 * records; key 0 is a record's first keyLength bytes. Return codes are the library's Ecodes.
 * Windows sign-in is a plain stand-in: the WindowsPassword column.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

#define SUCCESS        0
#define OPEN           1
#define WRITE          5
#define EOF_REACHED    6
#define NO_ACCESS      9
#define BAD_HANDLE    13
#define BAD_PW        31
#define NO_MEMORY     33
#define DUPLICATE_KEY 50
#define NOT_FOUND     51

#define SIZEOF_USERID      8
#define SIZEOF_USERNAME   60
#define SIZEOF_PASSWORD   64
#define SIZEOF_LANGID      3
#define SIZEOF_DOMAIN     15
#define SIZEOF_WINUSERID 256
#define SIZEOF_WINPW     256
#define SIZEOF_PHONE      30
#define SIZEOF_EMAIL      50
#define SIZEOF_USER_V2   218

#define SIZEOF_ORG       536
#define SIZEOF_ORGID       6
#define OFFSET_ORGID       2

#define MAX_TOKENS        64
#define MAX_FIELD        260

/* == helpers */

static void data_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("A4WAPI_DATA");
    snprintf(path, size, "%s/%s", dir ? dir : ".", name);
}

/* copies a fixed-width, space- or NUL-padded field into a trimmed C string */
static void field_text(char *out, const char *in, size_t width)
{
    size_t n = 0;
    while (n < width && in[n] != '\0')
        n++;
    while (n > 0 && in[n - 1] == ' ')
        n--;
    memcpy(out, in, n);
    out[n] = '\0';
}

/* writes a C string into a fixed-width, space-padded field */
static void put_text(unsigned char *out, const char *in, size_t width)
{
    size_t n = strlen(in);
    if (n > width)
        n = width;
    memset(out, ' ', width);
    memcpy(out, in, n);
}

static void put_word(unsigned char *out, unsigned value)
{
    out[0] = (unsigned char)(value & 0xff);
    out[1] = (unsigned char)(value >> 8);
}

/* == tokens: live from a successful validation until usrReleaseToken */

static uintptr_t live_tokens[MAX_TOKENS];
static uintptr_t next_token = 0x1000;

static int token_issue(void **token)
{
    for (int i = 0; i < MAX_TOKENS; i++)
    {
        if (live_tokens[i] == 0)
        {
            live_tokens[i] = ++next_token;
            *token = (void *)live_tokens[i];
            return SUCCESS;
        }
    }
    return NO_MEMORY;
}

static int token_live(void *token)
{
    for (int i = 0; token != NULL && i < MAX_TOKENS; i++)
        if (live_tokens[i] == (uintptr_t)token)
            return 1;
    return 0;
}

int usrReleaseToken(void *token)
{
    for (int i = 0; token != NULL && i < MAX_TOKENS; i++)
    {
        if (live_tokens[i] == (uintptr_t)token)
        {
            live_tokens[i] = 0;
            return SUCCESS;
        }
    }
    return BAD_HANDLE;
}

/* == users */

typedef struct
{
    char id[MAX_FIELD], name[MAX_FIELD], type[MAX_FIELD], status[MAX_FIELD], lang[MAX_FIELD];
    char password[MAX_FIELD], auth[MAX_FIELD], phone[MAX_FIELD], email1[MAX_FIELD], email2[MAX_FIELD];
    char domain[MAX_FIELD], winuser[MAX_FIELD], winpw[MAX_FIELD];
} User;

static int compare_users(const void *a, const void *b)
{
    return strcmp(((const User *)a)->id, ((const User *)b)->id);
}

/* reads the users file, in order of user ID; returns the count, or -1 when it can't be opened */
static int load_users(User **users)
{
    char path[4096], line[4096];
    data_path(path, sizeof path, "users");
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return -1;
    int count = 0, capacity = 0;
    *users = NULL;
    while (fgets(line, sizeof line, f) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        if (count == capacity)
        {
            capacity = capacity ? capacity * 2 : 16;
            *users = realloc(*users, capacity * sizeof(User));
        }
        User *u = &(*users)[count++];
        memset(u, 0, sizeof(User));
        char *fields[13] = { u->id, u->name, u->type, u->status, u->lang, u->password, u->auth,
                             u->phone, u->email1, u->email2, u->domain, u->winuser, u->winpw };
        char *p = line;
        for (int i = 0; i < 13 && p != NULL; i++)
        {
            char *bar = strchr(p, '|');
            size_t n = bar ? (size_t)(bar - p) : strlen(p);
            if (n >= MAX_FIELD)
                n = MAX_FIELD - 1;
            memcpy(fields[i], p, n);
            p = bar ? bar + 1 : NULL;
        }
    }
    fclose(f);
    qsort(*users, count, sizeof(User), compare_users);
    return count;
}

/* finds a user by ID (domain NULL) or by Windows account, and copies it to *found */
static int find_user(const char *domain, const char *id, User *found)
{
    User *users;
    int count = load_users(&users), rc = NOT_FOUND;
    if (count < 0)
        return OPEN;
    for (int i = 0; rc == NOT_FOUND && i < count; i++)
    {
        if (domain == NULL ? strcmp(users[i].id, id) == 0 :
            users[i].winuser[0] != '\0' && strcasecmp(users[i].domain, domain) == 0 && strcasecmp(users[i].winuser, id) == 0)
        {
            *found = users[i];
            rc = SUCCESS;
        }
    }
    free(users);
    return rc;
}

/* checks a user's password; both come fixed-width and space-padded */
static int check_user(const char *userid, const char *pw)
{
    char id[SIZEOF_USERID + 1], password[SIZEOF_PASSWORD + 1];
    User u;
    field_text(id, userid, SIZEOF_USERID);
    field_text(password, pw, SIZEOF_PASSWORD);
    int rc = find_user(NULL, id, &u);
    return rc != SUCCESS ? rc : strcmp(u.password, password) == 0 ? SUCCESS : BAD_PW;
}

/* finds the user of a Windows account; both come fixed-width and space-padded */
static int find_winuser(const char *domain, const char *winuserid, User *found)
{
    char d[SIZEOF_DOMAIN + 1], w[SIZEOF_WINUSERID + 1];
    field_text(d, domain, SIZEOF_DOMAIN);
    field_text(w, winuserid, SIZEOF_WINUSERID);
    return find_user(d, w, found);
}

int usrValidate(int reserved, const char *userid, const char *pw)
{
    return check_user(userid, pw);
}

int usrValidateToToken(const char *userid, const char *pw, void **token)
{
    *token = NULL;
    int rc = check_user(userid, pw);
    return rc == SUCCESS ? token_issue(token) : rc;
}

int usrValidateSQLToToken(const char *login, const char *pw, void **token)
{
    char path[4096], line[1024];
    int rc = NOT_FOUND;
    *token = NULL;
    data_path(path, sizeof path, "logins");
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return OPEN;
    while (rc == NOT_FOUND && fgets(line, sizeof line, f) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        char *bar = strchr(line, '|');
        if (bar == NULL)
            continue;
        *bar = '\0';
        if (strcmp(line, login) == 0)
            rc = strcmp(bar + 1, pw) == 0 ? SUCCESS : BAD_PW;
    }
    fclose(f);
    return rc == SUCCESS ? token_issue(token) : rc;
}

int usrWinUsersExist(int reserved)
{
    User *users;
    int count = load_users(&users), found = 0;
    for (int i = 0; i < count; i++)
        if (users[i].winuser[0] != '\0')
            found++;
    if (count >= 0)
        free(users);
    return found;
}

int usrValidateWinUser(int reserved, const char *domain, const char *winuserid, const char *pw)
{
    char password[SIZEOF_WINPW + 1];
    User u;
    field_text(password, pw, SIZEOF_WINPW);
    int rc = find_winuser(domain, winuserid, &u);
    return rc != SUCCESS ? rc : strcmp(u.winpw, password) == 0 ? SUCCESS : BAD_PW;
}

int usrGetUserID(int reserved, const char *domain, const char *winuserid, unsigned char *userid)
{
    User u;
    int rc = find_winuser(domain, winuserid, &u);
    if (rc == SUCCESS)
        put_text(userid, u.id, SIZEOF_USERID);
    return rc;
}

/* a user handle: non-zero while open */
static uint32_t next_user_handle = 0;

int usrOpen(int reserved, uint32_t *handle)
{
    char path[4096];
    data_path(path, sizeof path, "users");
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return OPEN;
    fclose(f);
    *handle = ++next_user_handle;
    return SUCCESS;
}

int usrOpenByToken(void *token, uint32_t *handle)
{
    *handle = 0;
    if (!token_live(token))
        return NO_ACCESS;
    return usrOpen(0, handle);
}

int usrClose(uint32_t handle)
{
    return handle == 0 ? BAD_HANDLE : SUCCESS;
}

/* fills the record in the V1 or V2 layout that its wSize asks for */
static void fill_user(unsigned char *buff, const User *u)
{
    unsigned size = buff[0] | (buff[1] << 8);
    unsigned char *p = buff + 2;
    put_text(p, u->id, SIZEOF_USERID);
    p += SIZEOF_USERID;
    put_text(p, u->name, SIZEOF_USERNAME);
    p += SIZEOF_USERNAME;
    memset(p, ' ', 8);
    p += 8;
    put_word(p, (unsigned)atoi(u->type));
    p += 2;
    put_word(p, (unsigned)atoi(u->status));
    p += 2;
    put_text(p, u->lang, SIZEOF_LANGID);
    p += SIZEOF_LANGID;
    if (size < SIZEOF_USER_V2)
        return;
    *p++ = 0;
    put_word(p, (unsigned)atoi(u->auth));
    p += 2;
    put_text(p, u->phone, SIZEOF_PHONE);
    p += SIZEOF_PHONE;
    put_text(p, u->email1, SIZEOF_EMAIL);
    p += SIZEOF_EMAIL;
    put_text(p, u->email2, SIZEOF_EMAIL);
}

/* mode 0: equal key, 1: equal or greater, 2: greater */
static int get_user(uint32_t handle, unsigned char *buff, int mode)
{
    char id[SIZEOF_USERID + 1];
    User *users;
    if (handle == 0)
        return BAD_HANDLE;
    field_text(id, (const char *)buff + 2, SIZEOF_USERID);
    int count = load_users(&users);
    if (count < 0)
        return OPEN;
    int rc = mode == 0 ? NOT_FOUND : EOF_REACHED;
    for (int i = 0; i < count; i++)
    {
        int c = strcmp(users[i].id, id);
        if ((mode == 0 && c == 0) || (mode == 1 && c >= 0) || (mode == 2 && c > 0))
        {
            fill_user(buff, &users[i]);
            rc = SUCCESS;
            break;
        }
    }
    free(users);
    return rc;
}

int usrGet(uint32_t handle, unsigned char *buff)
{
    return get_user(handle, buff, 0);
}

int usrGetGE(uint32_t handle, unsigned char *buff)
{
    return get_user(handle, buff, 1);
}

int usrGetNext(uint32_t handle, unsigned char *buff)
{
    return get_user(handle, buff, 2);
}

/* == orgs */

/* an org handle: allocated by orgOpen, freed by orgClose */
typedef struct
{
    int open;
} OrgHandle;

static int compare_orgs(const void *a, const void *b)
{
    return memcmp((const unsigned char *)a + OFFSET_ORGID, (const unsigned char *)b + OFFSET_ORGID, SIZEOF_ORGID);
}

/* reads the orgs file; a missing file holds no orgs */
static int load_orgs(unsigned char **orgs)
{
    char path[4096];
    data_path(path, sizeof path, "orgs");
    *orgs = NULL;
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    int count = 0;
    unsigned char record[SIZEOF_ORG];
    while (fread(record, 1, SIZEOF_ORG, f) == SIZEOF_ORG)
    {
        *orgs = realloc(*orgs, (count + 1) * SIZEOF_ORG);
        memcpy(*orgs + count * SIZEOF_ORG, record, SIZEOF_ORG);
        count++;
    }
    fclose(f);
    return count;
}

static int save_orgs(unsigned char *orgs, int count)
{
    char path[4096];
    data_path(path, sizeof path, "orgs");
    qsort(orgs, count, SIZEOF_ORG, compare_orgs);
    FILE *f = fopen(path, "wb");
    if (f == NULL)
        return OPEN;
    size_t written = count ? fwrite(orgs, SIZEOF_ORG, count, f) : 0;
    fclose(f);
    return written == (size_t)count ? SUCCESS : WRITE;
}

static int find_org(unsigned char *orgs, int count, const unsigned char *org)
{
    for (int i = 0; i < count; i++)
        if (compare_orgs(orgs + i * SIZEOF_ORG, org) == 0)
            return i;
    return -1;
}

int orgOpen(int reserved, OrgHandle **handle)
{
    *handle = calloc(1, sizeof(OrgHandle));
    (*handle)->open = 1;
    return SUCCESS;
}

int orgOpenByToken(void *token, OrgHandle **handle)
{
    *handle = NULL;
    if (!token_live(token))
        return NO_ACCESS;
    return orgOpen(0, handle);
}

int orgClose(OrgHandle *handle)
{
    if (handle == NULL)
        return BAD_HANDLE;
    free(handle);
    return SUCCESS;
}

/* mode 0: equal key, 1: equal or greater, 2: greater */
static int get_org(OrgHandle *handle, unsigned char *org, int mode)
{
    unsigned char *orgs;
    if (handle == NULL)
        return BAD_HANDLE;
    int count = load_orgs(&orgs);
    int rc = mode == 0 ? NOT_FOUND : EOF_REACHED;
    for (int i = 0; i < count; i++)
    {
        int c = compare_orgs(orgs + i * SIZEOF_ORG, org);
        if ((mode == 0 && c == 0) || (mode == 1 && c >= 0) || (mode == 2 && c > 0))
        {
            memcpy(org + 2, orgs + i * SIZEOF_ORG + 2, SIZEOF_ORG - 2);
            rc = SUCCESS;
            break;
        }
    }
    free(orgs);
    return rc;
}

int orgGet(OrgHandle *handle, unsigned char *org)
{
    return get_org(handle, org, 0);
}

int orgGetGE(OrgHandle *handle, unsigned char *org)
{
    return get_org(handle, org, 1);
}

int orgGetNext(OrgHandle *handle, unsigned char *org)
{
    return get_org(handle, org, 2);
}

/* mode 0: insert, 1: update, 2: delete */
static int write_org(OrgHandle *handle, const unsigned char *org, int mode)
{
    unsigned char *orgs;
    if (handle == NULL)
        return BAD_HANDLE;
    int count = load_orgs(&orgs);
    int i = find_org(orgs, count, org);
    int rc = SUCCESS;
    if (mode == 0 && i >= 0)
        rc = DUPLICATE_KEY;
    else if (mode != 0 && i < 0)
        rc = NOT_FOUND;
    else if (mode == 0)
    {
        orgs = realloc(orgs, (count + 1) * SIZEOF_ORG);
        memcpy(orgs + count++ * SIZEOF_ORG, org, SIZEOF_ORG);
    }
    else if (mode == 1)
        memcpy(orgs + i * SIZEOF_ORG, org, SIZEOF_ORG);
    else
        memmove(orgs + i * SIZEOF_ORG, orgs + (i + 1) * SIZEOF_ORG, (--count - i) * SIZEOF_ORG);
    if (rc == SUCCESS)
        rc = save_orgs(orgs, count);
    free(orgs);
    return rc;
}

int orgInsert(OrgHandle *handle, const unsigned char *org)
{
    return write_org(handle, org, 0);
}

int orgUpdate(OrgHandle *handle, const unsigned char *org)
{
    return write_org(handle, org, 1);
}

int orgDelete(OrgHandle *handle, const unsigned char *org)
{
    return write_org(handle, org, 2);
}

/* == ISAM files */

typedef struct
{
    uint16_t recordLength;
    long count;
    unsigned char *records;
} IsamHandle;

int isamOpen(const char *fileName, int flags, IsamHandle **handle, uint16_t *recordLength)
{
    char path[4096];
    unsigned char head[2];
    *handle = NULL;
    *recordLength = 0;
    snprintf(path, sizeof path, "%s", fileName);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return OPEN;
    if (fread(head, 1, 2, f) != 2 || (head[0] | (head[1] << 8)) == 0)
    {
        fclose(f);
        return OPEN;
    }
    IsamHandle *h = calloc(1, sizeof(IsamHandle));
    h->recordLength = (uint16_t)(head[0] | (head[1] << 8));
    unsigned char *record = malloc(h->recordLength);
    while (fread(record, 1, h->recordLength, f) == h->recordLength)
    {
        h->records = realloc(h->records, (h->count + 1) * h->recordLength);
        memcpy(h->records + h->count++ * h->recordLength, record, h->recordLength);
    }
    free(record);
    fclose(f);
    *handle = h;
    *recordLength = h->recordLength;
    return SUCCESS;
}

int isamGet(IsamHandle *handle, int keyNumber, const unsigned char *key, uint16_t keyLength, unsigned char *record)
{
    if (handle == NULL || keyNumber != 0 || keyLength > handle->recordLength)
        return BAD_HANDLE;
    for (long i = 0; i < handle->count; i++)
    {
        if (memcmp(handle->records + i * handle->recordLength, key, keyLength) == 0)
        {
            memcpy(record, handle->records + i * handle->recordLength, handle->recordLength);
            return SUCCESS;
        }
    }
    return NOT_FOUND;
}

int isamClose(IsamHandle *handle)
{
    if (handle == NULL)
        return BAD_HANDLE;
    free(handle->records);
    free(handle);
    return SUCCESS;
}
