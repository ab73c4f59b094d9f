/* Stand-in for Windows Installer's msi.dll, for running and testing MsiRunner on Linux; only the
 * tests use it. Packages are real .msi files read through Debian's libmsi. An "install" walks the
 * package's InstallExecuteSequence and File tables, sending the messages msi.dll would, and records
 * the product in msistub-products.txt in the working folder; nothing is written to the system.
 * Built: gcc -shared -fPIC msi.c `pkg-config --cflags --libs libmsi-1.0` -o libmsi.dll.so */
#include <libmsi.h>
#include <stdarg.h>
#include <string.h>
#include <time.h>

typedef int (*ui_handler)(void *context, unsigned type, const gunichar2 *message);

static int ui_level = 5; /* INSTALLUILEVEL_FULL */
static ui_handler handler;
static unsigned filter;
static void *handler_context;
static const char *records_file = "msistub-products.txt";

/* UTF-8 into a caller's UTF-16 buffer of *len characters: 234 with the length needed if too small. */
static unsigned copy_out(const char *text, gunichar2 *buffer, unsigned *len)
{
    glong n = 0;
    gunichar2 *wide = g_utf8_to_utf16(text ? text : "", -1, NULL, &n, NULL);
    unsigned result = 0;
    if (buffer && (unsigned)n < *len) memcpy(buffer, wide, (n + 1) * sizeof *wide);
    else result = 234; /* ERROR_MORE_DATA */
    *len = n;
    g_free(wide);
    return result;
}

static char *utf8(const gunichar2 *text)
{
    return text ? g_utf16_to_utf8(text, -1, NULL, NULL, NULL) : NULL;
}

/* Sends one message if the filter lets it through; gives the handler's answer, 0 if not sent. */
static int message(unsigned type, const char *format, ...)
{
    if (!handler || !(filter & (1u << (type >> 24)))) return 0;
    va_list args;
    va_start(args, format);
    char *text = g_strdup_vprintf(format, args);
    va_end(args);
    gunichar2 *wide = g_utf8_to_utf16(text, -1, NULL, NULL, NULL);
    int answer = handler(handler_context, type, wide);
    g_free(wide);
    g_free(text);
    return answer;
}

/* Rows of a query as records; NULL where the query fails. */
static GPtrArray *rows(LibmsiDatabase *db, const char *sql)
{
    LibmsiQuery *query = libmsi_query_new(db, sql, NULL);
    if (!query || !libmsi_query_execute(query, NULL, NULL)) { if (query) g_object_unref(query); return NULL; }
    GPtrArray *result = g_ptr_array_new_with_free_func(g_object_unref);
    LibmsiRecord *rec;
    while ((rec = libmsi_query_fetch(query, NULL))) g_ptr_array_add(result, rec);
    g_object_unref(query);
    return result;
}

static char *property(LibmsiDatabase *db, const char *name)
{
    char *sql = g_strdup_printf("SELECT `Value` FROM `Property` WHERE `Property`='%s'", name);
    GPtrArray *found = rows(db, sql);
    char *value = found && found->len ? libmsi_record_get_string(found->pdata[0], 1) : NULL;
    if (found) g_ptr_array_unref(found);
    g_free(sql);
    return value;
}

/* One record a line: ProductCode, UpgradeCode, ProductVersion, package path, tab-separated. */
static gchar **load_records(void)
{
    char *text = NULL;
    if (!g_file_get_contents(records_file, &text, NULL, NULL)) return g_new0(gchar *, 1);
    gchar **lines = g_strsplit(g_strstrip(text), "\n", -1);
    g_free(text);
    return lines;
}

/* The fields of the index-th record whose field `column` matches `value` without case; NULL if none. */
static gchar **find_record(gchar **lines, int column, const char *value, int index)
{
    for (int i = 0; lines[i]; i++)
    {
        gchar **fields = g_strsplit(lines[i], "\t", 4);
        if (g_strv_length(fields) == 4 && value && !g_ascii_strcasecmp(fields[column], value) && index-- == 0)
            return fields;
        g_strfreev(fields);
    }
    return NULL;
}

/* Saves the records but the one of `code`, with `added` (if any) at the end. */
static void save_without(gchar **lines, const char *code, char *added)
{
    gchar **kept = g_new0(gchar *, g_strv_length(lines) + 2);
    int n = 0;
    for (int i = 0; lines[i]; i++)
        if (*lines[i] && g_ascii_strncasecmp(lines[i], code, strlen(code))) kept[n++] = lines[i];
    kept[n] = added;
    char *text = g_strjoinv("\n", kept);
    g_file_set_contents(records_file, text, -1, NULL);
    g_free(text);
    g_free(kept);
}

/* Walks a package as an install or removal would: 0, 1602 when the handler cancels, 1619 unopened. */
static unsigned run(const char *package, LibmsiDatabase **opened)
{
    LibmsiDatabase *db = libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (!db)
    {
        message(0x01000000, "This installation package could not be opened: %s", package); /* ERROR, MB_OK */
        return 1619; /* ERROR_INSTALL_PACKAGE_OPEN_FAILED */
    }
    unsigned result = 1602; /* ERROR_INSTALL_USEREXIT */
    GPtrArray *actions = rows(db, "SELECT `Action` FROM `InstallExecuteSequence` ORDER BY `Sequence`");
    GPtrArray *files = rows(db, "SELECT `FileName`, `FileSize` FROM `File`");
    long total = 0;
    for (guint i = 0; files && i < files->len; i++) total += libmsi_record_get_int(files->pdata[i], 2);

    if (message(0x0A000000, "1: 0 2: %u 3: 0 4: 1", actions ? actions->len : 0) == 2) goto done;
    for (guint i = 0; actions && i < actions->len; i++)
    {
        char *name = libmsi_record_get_string(actions->pdata[i], 1);
        char now[16];
        time_t t = time(NULL);
        strftime(now, sizeof now, "%H:%M:%S", localtime(&t));
        int answer = message(0x08000000, "Action %s: %s. %s.", now, name, name);
        g_free(name);
        if (answer == 2 || message(0x0A000000, "1: 2 2: 1") == 2) goto done;
    }
    if (message(0x0A000000, "1: 0 2: %ld 3: 0 4: 0", total) == 2) goto done;
    for (guint i = 0; files && i < files->len; i++)
    {
        char *name = libmsi_record_get_string(files->pdata[i], 1);
        int size = libmsi_record_get_int(files->pdata[i], 2);
        int answer = message(0x0A000000, "1: 1 2: %d 3: 1", size);
        if (answer != 2) answer = message(0x09000000, "File: %s, Size: %d", name, size);
        g_free(name);
        if (answer == 2) goto done;
    }
    result = 0;
done:
    if (actions) g_ptr_array_unref(actions);
    if (files) g_ptr_array_unref(files);
    if (result == 0 && opened) *opened = db;
    else g_object_unref(db);
    return result;
}

int MsiSetInternalUI(int level, void *window)
{
    int previous = ui_level;
    ui_level = level;
    return previous;
}

ui_handler MsiSetExternalUI(ui_handler new_handler, unsigned new_filter, void *context)
{
    ui_handler previous = handler;
    handler = new_handler;
    filter = new_filter;
    handler_context = context;
    return previous;
}

unsigned MsiInstallProduct(const gunichar2 *package, const gunichar2 *command_line)
{
    char *path = utf8(package);
    LibmsiDatabase *db = NULL;
    unsigned result = run(path, &db);
    if (result == 0)
    {
        char *code = property(db, "ProductCode"), *upgrade = property(db, "UpgradeCode"),
             *version = property(db, "ProductVersion");
        gchar **lines = load_records();
        char *added = g_strdup_printf("%s\t%s\t%s\t%s", code, upgrade ? upgrade : "", version ? version : "", path);
        save_without(lines, code ? code : "", added);
        g_free(added);
        g_strfreev(lines);
        g_free(code); g_free(upgrade); g_free(version);
        g_object_unref(db);
    }
    g_free(path);
    return result;
}

unsigned MsiConfigureProductEx(const gunichar2 *product, int level, int state, const gunichar2 *command_line)
{
    char *code = utf8(product);
    gchar **lines = load_records(), **record = find_record(lines, 0, code, 0);
    unsigned result = 1605; /* ERROR_UNKNOWN_PRODUCT */
    if (record && (result = run(record[3], NULL)) == 0) save_without(lines, record[0], NULL);
    g_strfreev(record);
    g_strfreev(lines);
    g_free(code);
    return result;
}

unsigned MsiEnumRelatedProducts(const gunichar2 *upgrade_code, unsigned reserved, unsigned index, gunichar2 *buffer)
{
    char *code = utf8(upgrade_code);
    gchar **lines = load_records(), **record = find_record(lines, 1, code, (int)index);
    unsigned len = 39, result = record ? copy_out(record[0], buffer, &len) : 259; /* ERROR_NO_MORE_ITEMS */
    g_strfreev(record);
    g_strfreev(lines);
    g_free(code);
    return result;
}

unsigned MsiGetProductInfo(const gunichar2 *product, const gunichar2 *name, gunichar2 *buffer, unsigned *len)
{
    char *code = utf8(product), *property_name = utf8(name);
    gchar **lines = load_records(), **record = find_record(lines, 0, code, 0);
    unsigned result = !record ? 1605                                             /* ERROR_UNKNOWN_PRODUCT */
                    : g_strcmp0(property_name, "VersionString") ? 1608           /* ERROR_UNKNOWN_PROPERTY */
                    : copy_out(record[2], buffer, len);
    g_strfreev(record);
    g_strfreev(lines);
    g_free(code);
    g_free(property_name);
    return result;
}

/* Database reads: libmsi's database, query and record objects are the handles. */

unsigned MsiOpenDatabase(const gunichar2 *path, const gunichar2 *persist, void **database)
{
    char *file = utf8(path);
    *database = libmsi_database_new(file, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(file);
    return *database ? 0 : 110; /* ERROR_OPEN_FAILED */
}

unsigned MsiDatabaseOpenView(void *database, const gunichar2 *sql, void **view)
{
    char *text = utf8(sql);
    *view = libmsi_query_new(database, text, NULL);
    g_free(text);
    return *view ? 0 : 1615; /* ERROR_BAD_QUERY_SYNTAX */
}

void *MsiCreateRecord(unsigned count)
{
    return libmsi_record_new(count);
}

unsigned MsiRecordSetString(void *record, unsigned field, const gunichar2 *value)
{
    char *text = utf8(value);
    gboolean ok = libmsi_record_set_string(record, field, text);
    g_free(text);
    return ok ? 0 : 1627; /* ERROR_FUNCTION_FAILED */
}

unsigned MsiViewExecute(void *view, void *record)
{
    return libmsi_query_execute(view, record, NULL) ? 0 : 1627;
}

unsigned MsiViewFetch(void *view, void **record)
{
    *record = libmsi_query_fetch(view, NULL);
    return *record ? 0 : 259; /* ERROR_NO_MORE_ITEMS */
}

unsigned MsiRecordGetString(void *record, unsigned field, gunichar2 *buffer, unsigned *len)
{
    char *text = libmsi_record_get_string(record, field);
    unsigned result = copy_out(text, buffer, len);
    g_free(text);
    return result;
}

unsigned MsiCloseHandle(void *handle)
{
    if (handle) g_object_unref(handle);
    return 0;
}
