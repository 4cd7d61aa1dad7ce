/*
 * Loads DICOM images from disk or from an Azure-backed source and turns them into display images,
 * metadata and thumbnails. Calls that take a path open the file for each request. Calls that take
 * an EnImage go through a cache of StudyImage objects grouped by study. Each StudyImage parses its
 * file once under its own lock and snapshots the overlay tags and window presets. For datasets
 * that RawMonochromeImage supports, it also decodes frames one at a time and keeps them. The
 * static flags OpenFilesOnly and RawOnly change this behaviour, and CloseStudies discards the
 * cache and disposes what it held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Imaging;
using PrineNia;
using PrineNia.ApplicationServices;
using PrineNia.KDicom;
using PrineNia.Menus;

namespace PrineNia.Imaging;
public static class DicomImageLoader
{
	internal static bool OpenFilesOnly
	{
		get;
		set;
	}

	internal static bool RawOnly
	{
		get;
		set;
	}

	/// <summary>
	/// True when either flag is set, so any one of them makes both OpenImage overloads throw.
	/// </summary>
	internal static bool RenderingDisabled
	{
		get
		{
			if (!OpenFilesOnly)
			{
				return RawOnly;
			}
			return true;
		}
	}

	public static KDicomFile ReadFile(string path)
	{
		return KDicomFile.OpenMapped(path);
	}

	/// <summary>
	/// Local images are memory-mapped from their path. Azure images are read through
	/// AzureImageSource: when it yields a file path that file is mapped, otherwise the content from
	/// Open() is parsed in memory.
	/// </summary>
	public static KDicomFile ReadFile(EnImage image, CancellationToken token = default(CancellationToken))
	{
		token.ThrowIfCancellationRequested();
		if (!image.IsAzure)
		{
			return ReadFile(image.Path);
		}
		global::PrineNia.Imaging.AzureImageSource.Source source = global::PrineNia.Imaging.AzureImageSource.Read(image, token, null);
		string filePath = source.FilePath;
		if (filePath == null)
		{
			return KDicomFile.OpenMemory(source.Open());
		}
		return ReadFile(filePath);
	}

	/// <summary>
	/// Goes through the cached StudyImage, so repeated calls for one image parse the file only
	/// once.
	/// </summary>
	public static DicomMetadata ReadMetadata(EnImage image, CancellationToken token = default(CancellationToken))
	{
		return GetStudyImage(image).ReadMetadata(token);
	}

	public static int ReadFrameCount(string path)
	{
		return ReadMetadata(path).FrameCount;
	}

	/// <summary>
	/// Opens the file, rejects datasets without pixel data with a localized InvalidDataException,
	/// and disposes the file before returning.
	/// </summary>
	public static DicomMetadata ReadMetadata(string path)
	{
		using (KDicomFile kDicomFile = ReadFile(path))
		{
			if (!kDicomFile.Dataset.HasPixelData)
			{
				throw new InvalidDataException(Localization.Text("Message.PixelDataMissing", null));
			}
			return DicomMetadata.Read(kDicomFile.Dataset);
		}
	}

	/// <summary>
	/// Uses a default WindowLevel and a 1024 by 1024 target, and disposes the display image once
	/// its Bitmap has been taken.
	/// </summary>
	public static BitmapSource Render(string path, int frame)
	{
		using (DicomDisplayImage dicomDisplayImage = OpenImage(path, frame, new WindowLevel(), null, 1024.0, 1024.0))
		{
			return dicomDisplayImage.Bitmap;
		}
	}

	public static DicomDisplayImage OpenImage(string path, int frame, WindowLevel window, DicomMetadata metadata = null, double targetWidth = 1024.0, double targetHeight = 1024.0)
	{
		if (RenderingDisabled)
		{
			throw new InvalidOperationException("Pixel rendering is disabled for memory diagnostics.");
		}
		// CreateImage is called with ownsFile set to true, so it disposes the file itself.
		KDicomFile kDicomFile = ReadFile(path);
		try
		{
			return CreateImage(kDicomFile, frame, window, metadata, ownsFile: true, targetWidth, targetHeight);
		}
		catch
		{
			kDicomFile.Dispose();
			throw;
		}
	}

	public static DicomDisplayImage OpenImage(EnImage image, int frame, WindowLevel window, DicomMetadata metadata = null, CancellationToken token = default(CancellationToken), double targetWidth = 1024.0, double targetHeight = 1024.0)
	{
		if (RenderingDisabled)
		{
			throw new InvalidOperationException("Pixel rendering is disabled for memory diagnostics.");
		}
		// Unlike the path overload, this does not open the file on each call; StudyImage decides
		// whether a cached decoded frame can be reused.
		return GetStudyImage(image).Open(frame, window, token, targetWidth, targetHeight);
	}

	internal static BitmapSource OpenThumbnail(EnImage image, CancellationToken token)
	{
		return GetStudyImage(image).Thumbnail(token);
	}

	/// <summary>
	/// The ConditionalWeakTable keys each per-study dictionary on the EnStudy object, so the entry
	/// lives only as long as the study does. GetOrAdd may run the factory more than once when
	/// threads race, but only one StudyImage is stored, and constructing one does no I/O.
	/// </summary>
	private static StudyImage GetStudyImage(EnImage image)
	{
		return studyImages.GetValue(image.Series.Study, (EnStudy _) => new ConcurrentDictionary<EnImage, StudyImage>()).GetOrAdd(image, delegate(EnImage key)
		{
			return new StudyImage(key);
		});
	}

	internal static void CloseStudies()
	{
		// Interlocked.Exchange installs an empty table first, so new requests build fresh
		// StudyImages while the old ones are disposed. Any caller still holding an old one gets
		// ObjectDisposedException on its next call.
		foreach (KeyValuePair<EnStudy, ConcurrentDictionary<EnImage, StudyImage>> item in Interlocked.Exchange(ref studyImages, new ConditionalWeakTable<EnStudy, ConcurrentDictionary<EnImage, StudyImage>>()))
		{
			foreach (StudyImage value in item.Value.Values)
			{
				value.Dispose();
			}
		}
	}

	internal static void LoadRemainingFrames(EnImage image, CancellationToken token)
	{
		// Bulk decoding is done only in raw mode without OpenFilesOnly, which is the only case
		// where StudyImage keeps a frames array.
		if (RawOnly && !OpenFilesOnly)
		{
			GetStudyImage(image).LoadAll(token);
		}
	}

	/// <summary>
	/// Datasets that RawMonochromeImage supports take the raw path; all others are wrapped in a
	/// KDicomRasterImage. When ownsFile is true the file is disposed on either path. The raster
	/// image is disposed only on failure, because on success the display image holds it.
	/// </summary>
	private static DicomDisplayImage CreateImage(KDicomFile file, int frame, WindowLevel window, DicomMetadata metadata, bool ownsFile = false, double targetWidth = 1024.0, double targetHeight = 1024.0)
	{
		if (RawMonochromeImage.Supports(file.Dataset))
		{
			try
			{
				return CreateRawImage(file.Dataset, frame, window, metadata, targetWidth, targetHeight);
			}
			finally
			{
				if (ownsFile)
					file.Dispose();
			}
		}
		KDicomRasterImage dicom = new KDicomRasterImage(file.Dataset, frame);
		try
		{
			// The options are read once so that Overlay and OverlayRefresh use the same settings,
			// even if the OverlayOptions property is replaced later.
			OverlayOptions options = OverlayOptions;
			if (metadata == null)
			{
				metadata = DicomMetadata.Read(file.Dataset);
			}
			// Snapshot reads window presets for every frame, so indexing with the frame requires
			// frame to be below metadata.FrameCount.
			RawDisplayMetadata tags = Snapshot(file.Dataset, metadata);
			return new DicomDisplayImage(dicom, frame, window, dicom.IsMonochrome, targetWidth, targetHeight)
			{
				DicomWindows = tags.Windows[frame],
				Metadata = metadata,
				ProbePixels = new Lazy<Func<int, int, double>>(() => (int x, int y) => dicom.Value(x, y, overlays: true)),
				RoiPixels = (dicom.IsMonochrome ? new Lazy<Func<int, int, double>>(() => (int x, int y) => dicom.Value(x, y, overlays: false)) : null),
				WindowRoiDefault = (file.Dataset.TransferSyntax == KD_TRANSFER_SYNTAX.JPEG_2000_IMAGE_COMPRESSON_LOSSLESS_ONLY || !dicom.IsMonochrome),
				Overlay = (options.Enabled ? (tags.MammographyOverlay ?? options.Definition.Build(tags.Values, options.ShowPatientIdentity)) : OverlayText.Empty),
				OverlayRefresh = () => tags.MammographyOverlay ?? options.Definition.Build(tags.Values, options.ShowPatientIdentity),
				OverlayOptions = options
			};
		}
		catch
		{
			dicom.Dispose();
			throw;
		}
		finally
		{
			if (ownsFile)
				file.Dispose();
		}
	}

	/// <summary>
	/// Reads presets for the requested frame on their own for the RawMonochromeImage, and for all
	/// frames through Snapshot. If building the display fails, the raw image is disposed.
	/// </summary>
	private static DicomDisplayImage CreateRawImage(KDicomDataset dataset, int frame, WindowLevel window, DicomMetadata metadata, double targetWidth = 1024.0, double targetHeight = 1024.0)
	{
		metadata ??= DicomMetadata.Read(dataset);
		IReadOnlyList<WindowPreset> frameWindows = ReadWindows(dataset, frame);
		RawMonochromeImage raw = new RawMonochromeImage(dataset, frame, frameWindows);
		RawDisplayMetadata tags = Snapshot(dataset, metadata);
		try
		{
			return CreateRawDisplay(raw, tags, frame, window, metadata, targetWidth, targetHeight, ownsRaw: true);
		}
		catch
		{
			raw.Dispose();
			throw;
		}
	}

	/// <summary>
	/// The captured tag values and presets let overlays be rebuilt later without reopening the
	/// file. A FrameCount of zero gives an empty presets array. The mammography overlay is built
	/// only when the metadata carries mammography info, and both overlay properties prefer it over
	/// the text definition.
	/// </summary>
	private static RawDisplayMetadata Snapshot(KDicomDataset dataset, DicomMetadata metadata)
	{
		IReadOnlyDictionary<uint, string> values = TextOverlay.Snapshot(dataset);
		IReadOnlyList<WindowPreset>[] array = Enumerable.Range(0, metadata.FrameCount).Select((int frame) => ReadWindows(dataset, frame)).ToArray();
		MammographyInfo mammography = metadata.Mammography;
		return new RawDisplayMetadata(values, array, mammography != null ? Mammography.BuildOverlay(dataset, mammography) : null);
	}

	/// <summary>
	/// ownsRaw defaults to false, so a display built over a frame cached by StudyImage leaves that
	/// frame alive when the display is disposed. CreateRawImage passes true for its one-off frame.
	/// </summary>
	private static DicomDisplayImage CreateRawDisplay(RawMonochromeImage raw, RawDisplayMetadata tags, int frame, WindowLevel window, DicomMetadata metadata, double targetWidth = 1024.0, double targetHeight = 1024.0, bool ownsRaw = false)
	{
		OverlayOptions options = OverlayOptions;
		return new DicomDisplayImage(raw, frame, window, targetWidth, targetHeight, ownsRaw)
		{
			Metadata = metadata,
			DicomWindows = tags.Windows[frame],
			ProbePixels = new Lazy<Func<int, int, double>>(() => raw.Probe),
			RoiPixels = new Lazy<Func<int, int, double>>(() => raw.Value),
			Overlay = (options.Enabled ? (tags.MammographyOverlay ?? options.Definition.Build(tags.Values, options.ShowPatientIdentity)) : OverlayText.Empty),
			OverlayRefresh = () => tags.MammographyOverlay ?? options.Definition.Build(tags.Values, options.ShowPatientIdentity),
			OverlayOptions = options
		};
	}

	private static IReadOnlyList<WindowPreset> ReadWindows(KDicomDataset dataset, int frame)
	{
		// Presets are looked up first in this frame's per-frame functional group, then in the
		// shared group, then at the top level of the dataset. For example, with three per-frame
		// items and frame 5, the per-frame lookup is skipped and the shared group or top level is
		// used.
		KDicomDataset frameGroup = (dataset.TryGetSequence(KDicomTag.PerFrameFunctionalGroupsSequence, out KDicomSequence perFrame) && frame < perFrame.Items.Count) ? FrameVoiLut(perFrame.Items[frame]) : null;
		KDicomDataset sharedGroup = dataset.TryGetSequence(KDicomTag.SharedFunctionalGroupsSequence, out KDicomSequence shared) ? FrameVoiLut(shared.Items.FirstOrDefault()) : null;
		KDicomDataset source = frameGroup ?? sharedGroup ?? dataset;
		// Both centers and widths must be present, otherwise no presets are returned. Zip stops at
		// the shorter list, so centers [40, 400] with widths [400] yield one preset, centre 40 and
		// width 400.
		if (!source.TryGetValues<double>(KDicomTag.WindowCenter, out double[] centers) || !source.TryGetValues<double>(KDicomTag.WindowWidth, out double[] widths))
		{
			return Array.Empty<WindowPreset>();
		}
		// Explanations are optional; a preset with no matching name gets an empty string.
		source.TryGetValues<string>(KDicomTag.WindowCenterWidthExplanation, out string[] names);
		return centers.Zip(widths)
			.Where(((double Center, double Width) p) => double.IsFinite(p.Center) && double.IsFinite(p.Width) && p.Width > 0.0)
			.Select(((double Center, double Width) p, int i) => new WindowPreset((names != null && i < names.Length) ? names[i] : "", p.Center, p.Width))
			.ToArray();
	}

	/// <summary>
	/// Returns the first FrameVOILUTSequence item, or null when the group is null or has no such
	/// sequence. This also covers an empty shared sequence, whose FirstOrDefault is null.
	/// </summary>
	internal static KDicomDataset FrameVoiLut(KDicomDataset group)
	{
		if (group == null || !group.TryGetSequence(KDicomTag.FrameVOILUTSequence, out KDicomSequence voiLut))
		{
			return null;
		}
		return voiLut.Items.FirstOrDefault();
	}

	public static OverlayOptions OverlayOptions { get; set; } = new OverlayOptions(new TextOverlay(), true, true, true, true, true, true, "Segoe UI", 12.0);


	/// <summary>
	/// Not readonly because CloseStudies replaces the whole table.
	/// </summary>
	private static ConditionalWeakTable<EnStudy, ConcurrentDictionary<EnImage, StudyImage>> studyImages = new ConditionalWeakTable<EnStudy, ConcurrentDictionary<EnImage, StudyImage>>();

	/// <summary>
	/// Every field is read and written under gate. Initialize and Decode expect the caller to
	/// already hold it.
	/// </summary>
	private sealed class StudyImage : IDisposable
	{
		private PrineNia.EnImage image;

		private bool disposed;

		private readonly object gate;

		private KDicomFile file;

		/// <summary>
		/// For Azure images the download is kept so later re-opens can parse it from memory. It is
		/// released once every frame has been decoded.
		/// </summary>
		private global::PrineNia.Imaging.AzureImageSource.Source downloadedSource;

		private DicomMetadata metadata;

		private RawDisplayMetadata displayMetadata;

		/// <summary>
		/// Non-null only for raw-supported datasets when OpenFilesOnly is off. It has one slot per
		/// frame, filled lazily by Decode.
		/// </summary>
		private RawMonochromeImage[] frames;

		/// <summary>
		/// Counts frames newly stored in the cache; cache hits return before the increment.
		/// </summary>
		private int decoded;

		public StudyImage(EnImage source)
		{
			image = source;
			gate = new object();
		}

		public void Dispose()
		{
			lock (gate)
			{
				// Setting disposed makes later Initialize and Decode calls throw
				// ObjectDisposedException instead of reopening the source.
				disposed = true;
				if (frames != null)
				{
					for (int i = 0; i < frames.Length; i++)
					{
						frames[i]?.Dispose();
					}
				}
				file?.Dispose();
				if (image.IsAzure)
				{
					AzureImageSource.ReleaseDecodedSource(image);
				}
				downloadedSource?.Dispose();
				frames = null;
				file = null;
				downloadedSource = null;
				displayMetadata = null;
				metadata = null;
			}
		}

		private KDicomFile OpenSource(CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			// A download with no file path is parsed again from memory. Otherwise ReadFile is
			// used, which for Azure images goes back through AzureImageSource.Read.
			if (downloadedSource != null && downloadedSource.FilePath == null)
			{
				return KDicomFile.OpenMemory(downloadedSource.Open());
			}
			return ReadFile(image, token);
		}

		private void ReleaseParsedFile()
		{
			file?.Dispose();
			file = null;
		}

		private void Initialize(CancellationToken token)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			// A non-null metadata marks initialization as done. If parsing fails, metadata stays
			// null and the next call tries again.
			if (!(metadata != null))
			{
				token.ThrowIfCancellationRequested();
				if (image.IsAzure)
				{
					downloadedSource = AzureImageSource.Read(image, token, null);
				}
				file = OpenSource(token);
				try
				{
					KDicomFile kDicomFile = file;
					if (!kDicomFile.Dataset.HasPixelData)
					{
						throw new InvalidDataException("Missing DICOM pixel data.");
					}
					if (image.ReadInfoFromFile)
					{
						LocalDicomDrop.ReadInfo(image, kDicomFile.Dataset);
					}
					DicomMetadata dicomMetadata = DicomMetadata.Read(kDicomFile.Dataset);
					if (!OpenFilesOnly && RawMonochromeImage.Supports(kDicomFile.Dataset))
					{
						displayMetadata = Snapshot(kDicomFile.Dataset, dicomMetadata);
						frames = new RawMonochromeImage[dicomMetadata.FrameCount];
					}
					file = kDicomFile;
					metadata = dicomMetadata;
					// Unless OpenFilesOnly is set, the parsed file is released straight after
					// metadata is read. Later pixel access reopens it through OpenSource and
					// releases it again afterwards.
					if (!OpenFilesOnly)
					{
						ReleaseParsedFile();
					}
				}
				catch
				{
					ReleaseParsedFile();
					throw;
				}
			}
		}

		private RawMonochromeImage Decode(int frame, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			ObjectDisposedException.ThrowIf(disposed, this);
			RawMonochromeImage rawMonochromeImage = frames[frame];
			if (rawMonochromeImage != null)
			{
				return rawMonochromeImage;
			}

			RawMonochromeImage rawMonochromeImage2;
			try
			{
				// The file is reopened only for a cache miss and always released afterwards, so
				// between calls no parsed file is held.
				file ??= OpenSource(token);
				rawMonochromeImage2 = new RawMonochromeImage(file.Dataset, frame, displayMetadata.Windows[frame]);
			}
			finally
			{
				ReleaseParsedFile();
			}
			frames[frame] = rawMonochromeImage2;
			StudyImage studyImage = this;
			int num = studyImage.decoded + 1;
			studyImage.decoded = num;
			// Example: with 3 frames, the third new decode brings the count to 3, so the download
			// is dropped because nothing needs to reopen it.
			if (num == frames.Length)
			{
				if (image.IsAzure)
				{
					AzureImageSource.ReleaseDecodedSource(image);
				}
				downloadedSource?.Dispose();
				downloadedSource = null;
			}
			return rawMonochromeImage2;
		}

		public DicomMetadata ReadMetadata(CancellationToken token)
		{
			lock (gate)
			{
				Initialize(token);
				return metadata;
			}
		}

		public DicomDisplayImage Open(int frame, WindowLevel window, CancellationToken token, double targetWidth, double targetHeight)
		{
			RawMonochromeImage raw;
			RawDisplayMetadata tags;
			DicomMetadata metadata;
			lock (gate)
			{
				Initialize(token);
				// With no frames array, the dataset is rendered through CreateImage with ownsFile
				// false, and the reopened file is released in the finally block.
				if (frames == null)
				{
					file ??= OpenSource(token);
					try
					{
						return DicomImageLoader.CreateImage(file, frame, window, this.metadata, ownsFile: false, targetWidth, targetHeight);
					}
					finally
					{
						ReleaseParsedFile();
					}
				}
				raw = Decode(frame, token);
				tags = displayMetadata;
				metadata = this.metadata;
			}
			// Built outside the lock from local copies, so a concurrent Dispose cannot null the
			// fields mid-build. The cached frame is not owned by the display.
			return DicomImageLoader.CreateRawDisplay(raw, tags, frame, window, metadata, targetWidth, targetHeight);
		}

		public BitmapSource Thumbnail(CancellationToken token)
		{
			lock (gate)
			{
				Initialize(token);
				if (frames == null)
				{
					file ??= OpenSource(token);
					try
					{
						using DicomDisplayImage dicomDisplayImage = DicomImageLoader.CreateImage(file, 0, new WindowLevel(), metadata, ownsFile: false);
						return ThumbnailLoader.CreateSmallBitmap(dicomDisplayImage.Bitmap);
					}
					finally
					{
						ReleaseParsedFile();
					}
				}
				// Uses the cached frame 0 when it exists. Otherwise it decodes a temporary frame
				// and disposes it afterwards, leaving the cache unchanged.
				RawMonochromeImage rawMonochromeImage = frames[0];
				bool flag = rawMonochromeImage == null;
				try
				{
					if (flag)
					{
						file ??= OpenSource(token);
						rawMonochromeImage = new RawMonochromeImage(file.Dataset, 0, displayMetadata.Windows[0]);
					}
					// The scale fits the longer side within 200 pixels and never enlarges the
					// image. For example, 512 by 256 gives 0.390625, which renders at 200 by 100,
					// while 100 by 50 stays at 100 by 50.
					double num = Math.Min(1.0, 200.0 / (double)Math.Max(rawMonochromeImage.Width, rawMonochromeImage.Height));
					return rawMonochromeImage.Render(rawMonochromeImage.Center, rawMonochromeImage.WindowWidth, false, 1.0, Math.Max(1, (int)Math.Round(rawMonochromeImage.Width * num)), Math.Max(1, (int)Math.Round(rawMonochromeImage.Height * num)), null, null, null, null);
				}
				finally
				{
					if (flag)
						rawMonochromeImage?.Dispose();
					ReleaseParsedFile();
				}
			}
		}

		public void LoadAll(CancellationToken token)
		{
			int num;
			lock (gate)
			{
				Initialize(token);
				if (frames == null)
				{
					return;
				}
				num = frames.Length;
			}
			// The lock is taken for each frame separately, so Open and Thumbnail can run between
			// frames. A Dispose in between makes the next Decode throw.
			for (int i = 0; i < num; i++)
			{
				lock (gate)
				{
					Decode(i, token);
				}
			}
		}
	}

	/// <summary>
	/// Immutable snapshot shared by every display built from one StudyImage.
	/// </summary>
	private sealed record RawDisplayMetadata(IReadOnlyDictionary<uint, string> Values, IReadOnlyList<WindowPreset>[] Windows, OverlayText MammographyOverlay);

	public sealed class MovieSource
	{
		/// <summary>
		/// Forwards to the EnImage overload of OpenImage, so the same rendering checks and
		/// per-study cache apply.
		/// </summary>
		public DicomDisplayImage Open(EnImage source, int frame, WindowLevel window, DicomMetadata metadata, CancellationToken token, double targetWidth = 1024.0, double targetHeight = 1024.0)
		{
			return DicomImageLoader.OpenImage(source, frame, window, metadata, token, targetWidth, targetHeight);
		}
	}
}
