/*
 * Turns dropped files and folders into series grouped by study. Folders are expanded recursively
 * and files are deduplicated by full path. Each file first gets its own placeholder study and
 * series. Headers are then read in parallel, and ReadInfo overwrites each placeholder's UIDs and
 * patient fields. Only files with all three UIDs are kept. A sequential pass in the original path
 * order merges the placeholders by study UID and then by series UID, and skips repeated instance
 * UIDs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using PrineNia.KDicom;

namespace PrineNia.Imaging;

public static class LocalDicomDrop
{
	public static IReadOnlyList<EnSeries> ReadSeries(IEnumerable<string> paths, CancellationToken token)
	{
		// Every candidate owns separate study and series objects, so the parallel ReadInfo calls
		// never write to a shared object.
		var candidates = CreateImages(paths, token);
		// Indexed like candidates. A file that throws an I/O, invalid-data or access error stays
		// false and is skipped, while other exceptions escape Parallel.For.
		var valid = new bool[candidates.Count];
		Parallel.For(0, candidates.Count, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Max(1, PrineNia.Imaging.DicomWorkQueue.MaximumWorkers) }, i =>
		{
			try
			{
				using var source = PrineNia.Imaging.DicomImageLoader.ReadFile(candidates[i].Path);
				ReadInfo(candidates[i], source.Dataset);
				var image = candidates[i];
				// A blank study, series or instance UID rejects the file.
				valid[i] = !string.IsNullOrWhiteSpace(image.InstanceUid) && !string.IsNullOrWhiteSpace(image.Series.SeriesUid) && !string.IsNullOrWhiteSpace(image.Series.Study.StudyUid);
			}
			catch (IOException) { }
			catch (InvalidDataException) { }
			catch (UnauthorizedAccessException) { }
		});
		// Grouping runs in candidate order, so the result follows the path order rather than the
		// order in which the parallel reads finished.
		var studies = new Dictionary<string, EnStudy>(StringComparer.Ordinal);
		var series = new Dictionary<(string Study, string Series), EnSeries>();
		var seenImages = new HashSet<(string StudyUid, string SeriesUid, string InstanceUid)>();
		var result = new List<EnSeries>();
		for (int offset = 0; offset < candidates.Count; offset++)
		{
			token.ThrowIfCancellationRequested();
			if (!valid[offset]) continue;
			var image = candidates[offset];
			var seriesInfo = image.Series;
			var studyInfo = seriesInfo.Study;
			if (!studies.TryGetValue(studyInfo.StudyUid, out var study))
			{
				// The first placeholder study seen for a UID becomes the shared study. Its own
				// placeholder series is cleared away. The first study gets "Main" and later ones
				// "Refer".
				study = studyInfo;
				study.Series.Clear();
				study.Type = studies.Count == 0 ? "Main" : "Refer";
				studies.Add(studyInfo.StudyUid, study);
			}
			var key = (studyInfo.StudyUid, seriesInfo.SeriesUid);
			if (!series.TryGetValue(key, out var selected))
			{
				selected = new EnSeries(study)
				{
					SeriesUid = seriesInfo.SeriesUid,
					SeriesDescription = seriesInfo.SeriesDescription,
					Index = study.Series.Count,
					ImageLayoutX = 1, ImageLayoutY = 1
				};
				series.Add(key, selected); study.Series.Add(selected); result.Add(selected);
			}
			// The same instance UID in the same series, for example one file copied under two
			// names, is added only once, and the first occurrence wins. ReadInfoFromFile is false
			// because the header has already been read.
			if (seenImages.Add((key.Item1, key.Item2, image.InstanceUid)))
				selected.Images.Add(new EnImage(selected) { Path = image.Path, InstanceUid = image.InstanceUid, Index = selected.Images.Count, ReadInfoFromFile = false });
		}
		// Each series appears once, in the order of its first valid file.
		return result;
	}

	public static IReadOnlyList<EnImage> CreateImages(IEnumerable<string> paths, CancellationToken cancellationToken = default)
	{
		var result = new List<EnImage>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var path in ExpandPaths(paths, cancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Missing paths are skipped. Full paths are compared case-insensitively, so the same
			// file given twice counts once.
			if (!File.Exists(path) || !seen.Add(Path.GetFullPath(path))) continue;
			// Random GUIDs keep placeholders apart until ReadInfo overwrites them. The file name
			// stands in as the instance UID.
			var study = new EnStudy { StudyUid = Guid.NewGuid().ToString("N") };
			var series = new EnSeries(study) { SeriesUid = Guid.NewGuid().ToString("N") };
			study.Series.Add(series);
			var image = new EnImage(series) { Path = path, InstanceUid = Path.GetFileName(path), Index = result.Count, ReadInfoFromFile = true };
			series.Images.Add(image);
			result.Add(image);
		}
		return result;
	}

	private static IEnumerable<string> ExpandPaths(IEnumerable<string> paths, CancellationToken token)
	{
		// Reparse points are skipped so links are not followed, and inaccessible folders are
		// ignored.
		EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
		foreach (var path in paths)
		{
			token.ThrowIfCancellationRequested();
			// Non-folder paths pass through unchanged, and CreateImages then checks that they
			// exist.
			if (!Directory.Exists(path)) { yield return path; continue; }
			foreach (var child in Directory.EnumerateFiles(path, "*", options)) { token.ThrowIfCancellationRequested(); yield return child; }
		}
	}

	internal static void ReadInfo(EnImage image, KDicomDataset data)
	{
		// A missing tag yields an empty string, so a file lacking a UID ends up with a blank value
		// and fails the validity check.
		string Text(KDicomTag tag) => data.GetSingleValueOrDefault(tag, "");
		var series = image.Series; var study = series.Study;
		study.StudyUid = Text(KDicomTag.StudyInstanceUID);
		study.AccessionNumber = Text(new KDicomTag(0x0008, 0x0050));
		study.PatientId = Text(KDicomTag.PatientID);
		study.PatientName = Text(KDicomTag.PatientName);
		study.BirthDate = Text(KDicomTag.PatientBirthDate);
		study.Age = Text(KDicomTag.PatientAge);
		study.Sex = Text(KDicomTag.PatientSex);
		study.StudyDate = Text(KDicomTag.StudyDate);
		study.Modality = Text(KDicomTag.Modality);
		study.StudyDescription = Text(KDicomTag.StudyDescription);
		series.SeriesUid = Text(KDicomTag.SeriesInstanceUID);
		series.SeriesDescription = Text(KDicomTag.SeriesDescription);
		image.InstanceUid = Text(KDicomTag.SOPInstanceUID);
	}
}
