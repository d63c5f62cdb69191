/* Stand-in for kernel32.dll on Linux under Mono: exports the eight functions that the service's
 * Native class declares and hands each call to the Kernel32 class of Kernel32.dll beside this
 * library. Not linked to libmono: its symbols come from the running mono. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>

static MonoClass *stand_in;

static void *thunk(const char *name, int count)
{
    /* The assembly is opened once, from the folder this library was loaded from. */
    if (!stand_in) {
        Dl_info self;
        char path[4096];
        dladdr((void *)thunk, &self);
        strcpy(path, self.dli_fname);
        strcpy(strrchr(path, '/') + 1, "Kernel32.dll");
        MonoAssembly *assembly = mono_domain_assembly_open(mono_domain_get(), path);
        stand_in = mono_class_from_name(mono_assembly_get_image(assembly), "", "Kernel32");
    }
    return mono_method_get_unmanaged_thunk(mono_class_get_method_from_name(stand_in, name, count));
}

void *CreateJobObjectW(void *attributes, void *name)
{
    MonoException *error = NULL;
    return ((void *(*)(void *, void *, MonoException **))thunk("CreateJobObjectW", 2))(attributes, name, &error);
}

int SetInformationJobObject(void *job, int kind, void *information, uint32_t size)
{
    MonoException *error = NULL;
    return ((int (*)(void *, int, void *, int, MonoException **))thunk("SetInformationJobObject", 4))(
        job, kind, information, (int)size, &error);
}

int CreateProcessW(void *application, void *command_line, void *process_attributes,
    void *thread_attributes, int inherit_handles, uint32_t flags, void *environment,
    void *current_directory, void *startup, void *information)
{
    MonoException *error = NULL;
    int code = ((int (*)(void *, void *, void *, void *, MonoException **))thunk("CreateProcessW", 4))(
        application, command_line, current_directory, information, &error);
    /* errno is set last, because the managed call may change it; Mono reads it after the call. */
    errno = code;
    return code == 0;
}

int AssignProcessToJobObject(void *job, void *process)
{
    MonoException *error = NULL;
    return ((int (*)(void *, void *, MonoException **))thunk("AssignProcessToJobObject", 2))(job, process, &error);
}

uint32_t ResumeThread(void *thread)
{
    MonoException *error = NULL;
    return (uint32_t)((int (*)(void *, MonoException **))thunk("ResumeThread", 1))(thread, &error);
}

int GetExitCodeProcess(void *process, uint32_t *exit_code)
{
    MonoException *error = NULL;
    return ((int (*)(void *, void *, MonoException **))thunk("GetExitCodeProcess", 2))(process, exit_code, &error);
}

int TerminateProcess(void *process, uint32_t exit_code)
{
    MonoException *error = NULL;
    return ((int (*)(void *, int, MonoException **))thunk("TerminateProcess", 2))(process, (int)exit_code, &error);
}

int CloseHandle(void *handle)
{
    MonoException *error = NULL;
    return ((int (*)(void *, MonoException **))thunk("CloseHandle", 1))(handle, &error);
}
