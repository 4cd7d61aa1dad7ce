/*
 * Runs a grayscale print job over an associated socket: static builders make film session, film
 * box and image box datasets, and PrintFilmsAsync sends them through Execute, which turns failure
 * statuses into exceptions. The job creates one session, then for each batch of images creates a
 * film box, fills its image boxes with N-SET, prints it with N-ACTION and deletes it, and finally
 * deletes the session.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PrineNia.KDicom;

public sealed class KDicomPrint
{
    KDicomSocket dd;
    public event Action<ushort> Warning;
    public event Action<(int Sent, int Total)> ImageCompleted;
    public event Action<string> StageChanged;
    public event Action<Exception> CleanupWarning;

    /// <summary>
    /// Calls each subscriber separately and traces any exception it throws, so one failing handler
    /// neither skips the others nor aborts the job.
    /// </summary>
    static void Report<T>(Action<T> handler, T value)
    {
        if (handler is null) return;
        foreach (var e in handler.GetInvocationList())
            try { ((Action<T>)e).Invoke(value); }
            catch (Exception x) { Trace.WriteLine(x); }
    }

    public KDicomPrint(KDicomSocket socket) => dd = socket;

    public static KDicomDS CreateFilmSession(int copies = 1, string destination = "PROCESSOR", string medium = "BLUE FILM", string label = "", string priority = "MED")
    {
        if (copies < 1) throw new ArgumentOutOfRangeException(nameof(copies));
        var ds = new KDicomDS();
        ds.AddElement(0x2000,0x0010).AddValueIS(copies.ToString(CultureInfo.InvariantCulture));
        ds.AddElement(0x2000,0x0020).AddValueCS(priority);
        ds.AddElement(0x2000,0x0030).AddValueCS(medium);
        ds.AddElement(0x2000,0x0040).AddValueCS(destination);
        ds.AddElement(0x2000,0x0050).AddValueLO(label);
        return ds;
    }
    public static KDicomDS CreateFilmBox(int columns, int rows, string orientation = "PORTRAIT", string size = "14INX17IN", string magnification = "REPLICATE")
    {
        if (columns < 1 || rows < 1 || columns > 99 || rows > 99) throw new ArgumentOutOfRangeException(nameof(columns));
        var ds = new KDicomDS();
        // The display format string has one backslash, so columns 2 and rows 3 give STANDARD\2,3.
        ds.AddElement(0x2010,0x0010).AddValueST($"STANDARD\\{columns},{rows}");
        ds.AddElement(0x2010,0x0040).AddValueCS(orientation);
        ds.AddElement(0x2010,0x0050).AddValueCS(size);
        ds.AddElement(0x2010,0x0060).AddValueCS(magnification);
        return ds;
    }
    public static KDicomDS CreateImageBox(ushort position, ushort width, ushort height, ReadOnlySpan<byte> pixels, int bits = 8, string polarity = "NORMAL")
    {
        // The bytes must match the geometry exactly, so 512×512 at 16 bits needs 524288 bytes. If
        // the product overflows int, the checked multiply throws OverflowException instead.
        if (position == 0 || width == 0 || height == 0 || (bits != 8 && bits != 16) || pixels.Length != checked(width * height * (bits / 8))) throw new ArgumentException("Invalid grayscale print image.");
        var ds = new KDicomDS();
        // On failure the partly built dataset is disposed before the exception propagates, and on
        // success the caller owns the result.
        try
        {
            ds.AddElement(0x2020,0x0010).AddValueUS(position);
            ds.AddElement(0x2020,0x0020).AddValueCS(polarity);
            var seq = ds.AddElement(0x2020,0x0110);
            var item = ds.AddElement(0xFFFE,0xE000, seq);
            void U(ushort tag, ushort value) { ds.AddElement(0x0028,tag,item).AddValueUS(value); }
            // The item gets one sample per pixel, MONOCHROME2, rows from height and columns from
            // width. Bits allocated and bits stored both equal bits, the high bit is bits-1 (7 or
            // 15), and the pixel representation is unsigned.
            U(2,1); ds.AddElement(0x0028,4,item).AddValueCS("MONOCHROME2"); U(0x10,height); U(0x11,width); U(0x100,(ushort)bits); U(0x101,(ushort)bits); U(0x102,(ushort)(bits-1)); U(0x103,0);
            // For 16-bit data the OB VR is replaced with OW.
            var e = ds.AddElement(0x7FE0,0x0010,item); e.AddValueOB(pixels, pixels.Length); e.SetVR(bits==8 ? KD_VR_ENUM.OB : KD_VR_ENUM.OW);
            return ds;
        }
        catch { ds.Dispose(); throw; }
    }
    public Task<KDicomSOP> GetPrinterAsync(CancellationToken token = default) =>
        dd.ExecuteAsync(new KDicomSOP { Command=KD_DIMSE.N_GET_RQ, ContextId=Context(), RequestedClassUid="1.2.840.10008.5.1.1.16", RequestedInstanceUid="1.2.840.10008.5.1.1.17" }, null, token);
    private byte Context()
    {
        // GetPID gives 0 when the print meta SOP class was not negotiated, so no request goes out
        // on an unknown context.
        var pc=dd.Associate.GetPID("1.2.840.10008.5.1.1.9"); if(pc==0) throw new InvalidOperationException("Basic Grayscale Print Management Meta SOP Class was not negotiated.");
        return pc;
    }
    private async Task<KDicomSOP> Execute(KD_DIMSE command, string sop, string instance, KDicomDS data, CancellationToken token)
    {
        var create = command == KD_DIMSE.N_CREATE_RQ;
        // N-CREATE names its target through the Affected UIDs and every other command through the
        // Requested UIDs. ActionType 1 is set only for N-ACTION.
        var cmd=new KDicomSOP{Command=command,ContextId=Context(),Dataset=data,AffectedClassUid=create?sop:"",AffectedInstanceUid=create?instance:"",RequestedClassUid=create?"":sop,RequestedInstanceUid=create?"":instance,ActionType=command==KD_DIMSE.N_ACTION_RQ?(ushort)1:null};
        var rsp=await dd.ExecuteAsync(cmd,null,token).ConfigureAwait(false);
        // Status 0 succeeds and any 0xBxxx status is a warning raised through Warning. Anything
        // else, such as 0xC000, disposes the response and throws; the caller owns a returned
        // response.
        if(rsp.Status!=0 && (rsp.Status&0xF000)!=0xB000) { var s=rsp.Status; rsp.Dispose(); throw new IOException($"DICOM print failed: {command}, status 0x{s:X4}."); }
        if(rsp.Status!=0) Report(Warning,rsp.Status);
        return rsp;
    }
    public Task PrintFilmAsync(KDicomDS session, KDicomDS film, int imageCount, Func<int, CancellationToken, Task<KDicomDS>> imageFactory, CancellationToken token = default)
        => PrintFilmsAsync(session, film, imageCount, imageCount, imageFactory, token);
    public event Action<int> FilmCompleted;
    public async Task PrintFilmsAsync(KDicomDS session, KDicomDS film, int imageCount, int imagesPerFilm, Func<int, CancellationToken, Task<KDicomDS>> imageFactory, CancellationToken token = default)
    {
        if (imageCount < 1) throw new ArgumentOutOfRangeException(nameof(imageCount));
        if (imagesPerFilm < 1) throw new ArgumentOutOfRangeException(nameof(imagesPerFilm));
        Report(StageChanged,"Creating film session");
        using var sessionResponse=await Execute(KD_DIMSE.N_CREATE_RQ,"1.2.840.10008.5.1.1.1","",session,token).ConfigureAwait(false);
        var sessionUid=sessionResponse.AffectedInstanceUid;
        if(sessionUid.Length==0) throw new InvalidDataException("Printer omitted Film Session Instance UID.");
        // filmInstance names a film box that has been created but not yet deleted. failure keeps
        // the first error so cleanup can run before it is rethrown.
        var filmInstance=""; Exception failure=null;
        try
        {
            // 5 images at 2 per film give films of 2, 2 and 1 images, reported to FilmCompleted as
            // 1, 2 and 3.
            for(int offset=0; offset<imageCount; offset+=imagesPerFilm)
            {
            var count=Math.Min(imagesPerFilm, imageCount-offset); var box=new KDicomDS();
            try
            {
            box.CopyDS(film,true,true);
            // Drops any reference sequence copied from film so the box refers only to this
            // session.
            box.DeleteElement(0x2010,0x0500);
            var seq=box.AddElement(0x2010,0x0500); var item=box.AddElement(0xFFFE,0xE000,seq);
            box.AddElement(0x0008,0x1150,item).AddValueUI("1.2.840.10008.5.1.1.1"); box.AddElement(0x0008,0x1155,item).AddValueUI(sessionUid);
            Report(StageChanged,"Creating film box");
            using var fr=await Execute(KD_DIMSE.N_CREATE_RQ,"1.2.840.10008.5.1.1.2","",box,token).ConfigureAwait(false);
            // Takes the referenced instance UID from each returned image box item, or an empty
            // string if the item has none. A missing dataset or sequence gives an empty array,
            // which fails the check below.
            var refs = fr.Dataset?.GetElement(0x2010,0x0510)?.Children.Select(i=>i.Children.FirstOrDefault(e=>e.GetTag()==new KD_TAG(0x0008,0x1155))?.GetValueUI(0) ?? "").ToArray() ?? Array.Empty<string>();
            filmInstance=fr.AffectedInstanceUid; if(filmInstance.Length==0 || refs.Length<count || refs.Take(count).Any(string.IsNullOrEmpty)) throw new InvalidDataException("Printer returned insufficient Image Box references.");
            for(int i=0;i<count;i++)
            {
                Report(StageChanged,"Sending images");
                // The factory gets the image's index across the whole job, and its dataset is
                // disposed at the end of each iteration.
                using var image=await imageFactory(offset+i,token).ConfigureAwait(false);
                using var set=await Execute(KD_DIMSE.N_SET_RQ,"1.2.840.10008.5.1.1.4",refs[i],image,token).ConfigureAwait(false);
                Report(ImageCompleted,(offset+i+1,imageCount));
            }
            Report(StageChanged,"Printing");
            using(await Execute(KD_DIMSE.N_ACTION_RQ,"1.2.840.10008.5.1.1.2",filmInstance,null,token).ConfigureAwait(false)) { }
            Report(FilmCompleted,offset/imagesPerFilm+1);
            using(await Execute(KD_DIMSE.N_DELETE_RQ,"1.2.840.10008.5.1.1.2",filmInstance,null,token).ConfigureAwait(false)) { }
            // Cleared so the cleanup below does not delete this film box again.
            filmInstance="";
            }
            finally { box.Dispose(); }
        }
        Report(StageChanged,"Print complete");
        }
        catch(Exception e) { failure=e; }
        // Cleanup follows both success and failure unless the association is gone or cancellation
        // was requested. Its errors go to CleanupWarning rather than replacing the original
        // failure.
        if(dd.IsAssociated && !token.IsCancellationRequested)
        try
        {
            if(filmInstance.Length>0) using(await Execute(KD_DIMSE.N_DELETE_RQ,"1.2.840.10008.5.1.1.2",filmInstance,null,token).ConfigureAwait(false)) { }
            using(await Execute(KD_DIMSE.N_DELETE_RQ,"1.2.840.10008.5.1.1.1",sessionUid,null,token).ConfigureAwait(false)) { }
        }
        catch(Exception cleanup) { Report(CleanupWarning,cleanup); }
        // Rethrows the failure with its original stack trace.
        if(failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
