/*
 * Loads a native viewer plugin from the application directory once, binds four of its exports, and
 * uses them to find a study by UID and open its report window. EnsureLoaded keeps the library
 * handle and delegates in static fields and sets the handle last, so a failed load caches nothing
 * and the next call tries again. Show calls EnsureLoaded itself, walks the linked list the plugin
 * returns, and hands that list back through CloseStudy on every path.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PrineNia.ApplicationServices;

namespace PrineNia.Integration;

internal static class PacsReport
{
    /// <summary>
    /// Nonzero only after every export is bound and the plugin's initialize call has succeeded.
    /// </summary>
    private static nint library;
    private static FindStudy? find;
    private static CloseStudy? close;
    private static ShowReport? show;

    private static unsafe void EnsureLoaded()
    {
        if (library != 0)
        {
            return;
        }

        // The DLL is looked up only beside the application binaries, not on the system search
        // path.
        string path = Path.Combine(AppContext.BaseDirectory, "ViewerPluginInterface.dll");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(Localization.Text("Report.MissingDll"));
        }

        nint loaded;
        try
        {
            loaded = NativeLibrary.Load(path);
        }
        catch (BadImageFormatException exception)
        {
            // A BadImageFormatException here means the DLL's bitness or format does not match the
            // running process.
            throw new InvalidOperationException(Localization.Text("Report.WrongArchitecture"), exception);
        }

        try
        {
            Initialize initialize = NativeExport<Initialize>("VpInitialize");
            FindStudy findStudy = NativeExport<FindStudy>("VpFindStudyList");
            CloseStudy closeStudy = NativeExport<CloseStudy>("VpCloseStudyList");
            ShowReport showReport = NativeExport<ShowReport>("VpShowReportWindow");
            // The plugin receives a zeroed structure, so every callback slot it could read is 0.
            InitializeInfo info = default;
            // A zero result from the plugin counts as failure.
            if (initialize(&info) == 0)
            {
                throw new InvalidOperationException(Localization.Text("Report.InitializeFailed"));
            }

            find = findStudy;
            close = closeStudy;
            show = showReport;
            // The handle is published after the delegates, so a nonzero handle implies that find,
            // close and show are set.
            library = loaded;
        }
        catch
        {
            // This runs on any failure after loading, including a missing export, so no
            // half-initialized library stays loaded.
            NativeLibrary.Free(loaded);
            throw;
        }

        T NativeExport<T>(string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(loaded, name));
    }

    /// <summary>
    /// Opens the plugin's report window for the study. The plugin is asked for the study by its
    /// UID; false means it holds no report for it.
    /// </summary>
    internal static unsafe bool Show(EnStudy study)
    {
        EnsureLoaded();
        // Default zeroes the whole structure, so only the count and the UID carry values.
        StudyFilter filter = default;
        filter.LimitCount = 1;
        var uid = System.Text.Encoding.ASCII.GetBytes(study.StudyUid);
        // The fixed buffers are zero-terminated strings, so at most 127 bytes of the UID are copied.
        for (var i = 0; i < Math.Min(uid.Length, 127); i++) filter.StudyUid[i] = uid[i];
        // The plugin returns the head of a linked list of StudyData records, or 0 when nothing
        // matched.
        nint list = find!(&filter);
        if (list == 0) return false;
        try
        {
            // The list is followed through Next until a null pointer. An entry is used only if it
            // has a report and its UID string equals the requested one exactly.
            for (var item = (StudyData*)list; item != null; item = (StudyData*)item->Next)
                if (item->ExistReport != 0 && Marshal.PtrToStringAnsi((nint)item->StudyUid) == study.StudyUid)
                    return show!(item->ReportId) != 0;
            return false;
        }
        finally { close!(list); }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate int Initialize(InitializeInfo* info);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate nint FindStudy(StudyFilter* filter);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CloseStudy(nint study);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate int ShowReport(byte* id);

    /// <summary>
    /// These layouts must match the plugin's structures byte for byte. Field order and buffer sizes
    /// set every offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct StudyFilter
    {
        public uint LimitCount;
        public fixed byte PatientId[64];
        public fixed byte PatientName[128];
        public fixed int Dates[9];
        public fixed byte Modality[8];
        public fixed byte StudyUid[128];
        public fixed byte AccessionNumber[64];
        public fixed byte Reserve[256];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct InitializeInfo
    {
        public nint SetKeyImage;
        public nint GetWorkspace;
        public nint SetWorkspace;
        public nint DisplayStudy;
        public nint QueryExit;
        public nint SetAuthority;
        public fixed byte Reserve[256];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct StudyData
    {
        /// <summary>
        /// Address of the next record, or 0 at the end of the list.
        /// </summary>
        public nint Next;
        public fixed byte PatientId[32];
        public fixed byte PatientName[64];
        public fixed int BirthDate[3];
        public uint Age;
        public fixed byte Sex[4];
        public fixed int StudyDate[3];
        public fixed byte Modality[8];
        public fixed byte BodyPart[128];
        public fixed byte StudyUid[128];
        public int ExistReport;
        public fixed byte StudyId[64];
        public fixed byte ReportId[64];
        public fixed byte ThumbnailPath[256];
        public fixed byte WorkspaceFilePath[256];
        public fixed byte Reserve[256];
    }
}
