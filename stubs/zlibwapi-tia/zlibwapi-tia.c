/*
 * Stand-in for zlibwapi-tia.dll, the maker's Windows build of zlib with minizip, which can't be
 * had here. The build compiles this file into libzlibwapi-tia.so beside the assemblies, where
 * Mono finds it for the DllImport name "zlibwapi-tia.dll". The work is handed on to Debian's
 * libminizip and zlib; every entry point that is not defined here is theirs.
 *
 * ZlibDllWrapper.cs declares its structs with Windows' 32-bit uLong, and minizip's own structs
 * are larger on 64-bit Linux, so the entry points below take the C# layouts and convert them to
 * minizip's through its *64 functions.
 *
 * Debian's libminizip is built without encryption: its unzip refuses a password, and its zip
 * would mark an entry encrypted without encrypting it. zipOpenNewFileInZip3 therefore refuses a
 * password the same way (ZIP_PARAMERROR); no encryption is written.
 */
/* The headers' own declarations of the entry points defined here are kept out of the way. */
#define unzGetFilePos minizip_unzGetFilePos
#define unzGoToFilePos minizip_unzGoToFilePos
#define unzGetCurrentFileInfo minizip_unzGetCurrentFileInfo
#define zipOpenNewFileInZip minizip_zipOpenNewFileInZip
#define zipOpenNewFileInZip3 minizip_zipOpenNewFileInZip3
#include <minizip/zip.h>
#include <minizip/unzip.h>
#undef unzGetFilePos
#undef unzGoToFilePos
#undef unzGetCurrentFileInfo
#undef zipOpenNewFileInZip
#undef zipOpenNewFileInZip3

/* ZlibDllWrapper.UnzipFilePos */
typedef struct
{
    unsigned int pos_in_zip_directory;
    unsigned int num_of_file;
} wrapper_file_pos;

/* ZlibDllWrapper.ZipFileEntryInfo */
typedef struct
{
    tm_zip tmz_date;
    unsigned int dosDate;
    unsigned int internal_fa;
    unsigned int external_fa;
} wrapper_zip_fileinfo;

/* ZlibDllWrapper.UnzipFileInfo: fourteen 64-bit fields */
typedef struct
{
    unsigned long long version;
    unsigned long long version_needed;
    unsigned long long flag;
    unsigned long long compression_method;
    unsigned long long dosDate;
    unsigned long long crc;
    unsigned long long compressed_size;
    unsigned long long uncompressed_size;
    unsigned long long size_filename;
    unsigned long long size_file_extra;
    unsigned long long size_file_comment;
    unsigned long long disk_num_start;
    unsigned long long internal_fa;
    unsigned long long external_fa;
} wrapper_file_info;

static zip_fileinfo to_zip_fileinfo(const wrapper_zip_fileinfo *info)
{
    zip_fileinfo result;
    result.tmz_date = info->tmz_date;
    result.dosDate = info->dosDate;
    result.internal_fa = info->internal_fa;
    result.external_fa = info->external_fa;
    return result;
}

int unzGetFilePos(unzFile file, wrapper_file_pos *file_pos)
{
    unz64_file_pos pos;
    int err = unzGetFilePos64(file, &pos);
    if (err == UNZ_OK)
    {
        file_pos->pos_in_zip_directory = (unsigned int)pos.pos_in_zip_directory;
        file_pos->num_of_file = (unsigned int)pos.num_of_file;
    }
    return err;
}

int unzGoToFilePos(unzFile file, wrapper_file_pos *file_pos)
{
    unz64_file_pos pos;

    pos.pos_in_zip_directory = file_pos->pos_in_zip_directory;
    pos.num_of_file = file_pos->num_of_file;
    return unzGoToFilePos64(file, &pos);
}

int unzGetCurrentFileInfo(unzFile file, wrapper_file_info *file_info, char *file_name,
    unsigned int file_name_size, void *extra_field, unsigned int extra_field_size,
    char *comment, unsigned int comment_size)
{
    unz_file_info64 info;
    int err = unzGetCurrentFileInfo64(file, &info, file_name, file_name_size, extra_field,
        extra_field_size, comment, comment_size);

    if (err == UNZ_OK && file_info != NULL)
    {
        file_info->version = info.version;
        file_info->version_needed = info.version_needed;
        file_info->flag = info.flag;
        file_info->compression_method = info.compression_method;
        file_info->dosDate = info.dosDate;
        file_info->crc = info.crc;
        file_info->compressed_size = info.compressed_size;
        file_info->uncompressed_size = info.uncompressed_size;
        file_info->size_filename = info.size_filename;
        file_info->size_file_extra = info.size_file_extra;
        file_info->size_file_comment = info.size_file_comment;
        file_info->disk_num_start = info.disk_num_start;
        file_info->internal_fa = info.internal_fa;
        file_info->external_fa = info.external_fa;
    }
    return err;
}

int zipOpenNewFileInZip(zipFile file, const char *file_name, const wrapper_zip_fileinfo *info,
    const void *extra_local, unsigned int extra_local_size, const void *extra_global,
    unsigned int extra_global_size, const char *comment, int method, int level)
{
    zip_fileinfo zipfi = to_zip_fileinfo(info);
    return zipOpenNewFileInZip64(file, file_name, &zipfi, extra_local, extra_local_size,
        extra_global, extra_global_size, comment, method, level, 0);
}

int zipOpenNewFileInZip3(zipFile file, const char *file_name, const wrapper_zip_fileinfo *info,
    const void *extra_local, unsigned int extra_local_size, const void *extra_global,
    unsigned int extra_global_size, const char *comment, int method, int level, int raw,
    int window_bits, int mem_level, int strategy, const char *password, unsigned int crc)
{
    zip_fileinfo zipfi;

    /* Built without encryption, as Debian's libminizip is. */
    if (password != NULL)
        return ZIP_PARAMERROR;
    zipfi = to_zip_fileinfo(info);
    return zipOpenNewFileInZip3_64(file, file_name, &zipfi, extra_local, extra_local_size,
        extra_global, extra_global_size, comment, method, level, raw, window_bits, mem_level,
        strategy, NULL, crc, 0);
}
