using System.Runtime.InteropServices;
using PrineNia.KDicom;

namespace Bunny;

public static class WorklistEncoding
{
    // The ANSI code page of the running session.
    [DllImport("kernel32.dll")]
    private static extern uint GetACP();

    /// <summary>
    /// checked throws rather than wrapping if the code page ever exceeds int range.
    /// </summary>
    public static int WindowsCodePage => checked((int)GetACP());

    // Emit the locale's charset defined term (0008,0005) and stamp the entry codepage. choice is a Win32 code page, or 0 for this machine's locale.
    public static void Apply(KDicomDS dataset, int choice)
    {
        // Zero selects the session code page; any other value is taken as given.
        var codepage = choice == 0 ? WindowsCodePage : choice;

        var term = codepage switch
        {
            949 => "ISO_IR 149",
            874 => "ISO_IR 166",
            65001 => "ISO_IR 192",
            932 => "ISO_IR 13",
            936 => "GBK",
            54936 => "GB18030",
            1252 => "ISO_IR 100",
            1251 => "ISO_IR 144",
            1253 => "ISO_IR 126",
            1254 => "ISO_IR 148",
            1255 => "ISO_IR 138",
            1256 => "ISO_IR 127",
            _ => ""
        };

        // Unknown code pages write no (0008,0005), yet the dataset still gets the code page.
        if (term.Length > 0)
            dataset.AddElement(0x0008, 0x0005)!.AddValueCS(term);

        dataset.setCodepage(codepage);
    }
}
