using System;

namespace PrineNia.Imaging;

#if false // Left out of the build: ImageSortOrder.cs holds the numbers the start parameter's SortType stores.
public enum ImageSortOrder
{
	Unsorted = 0,
	SeriesImageAcquisition = 1, SeriesAcquisitionImage = 2,
	InstanceTime = 3, EchoTime = 4, SopInstanceUid = 5,
	SlicePosition = 6
}
#endif

public static class ImageSorting
{
	public static int Compare(DicomMetadata left, int leftFrame, DicomMetadata right, int rightFrame, ImageSortOrder order)
	{
		// Returns the first comparison unless it ties, then falls back to the second.
		static int Then(int first, int second) => first != 0 ? first : second;

		// Slice order compares only the third position component; a frame with no position sorts
		// as 0 and ignores series number.
		if (order == ImageSortOrder.SlicePosition) return (left.Frames[leftFrame].Position?[2] ?? 0d).CompareTo(right.Frames[rightFrame].Position?[2] ?? 0d);
		// Every other order groups by series number first; unknown orders then tie at
		// 0.
		int comparison = left.SeriesNumber.CompareTo(right.SeriesNumber);
		if (comparison != 0) return comparison;
		return order switch
		{
			ImageSortOrder.SeriesImageAcquisition => Then(left.InstanceNumber.CompareTo(right.InstanceNumber), left.AcquisitionNumber.CompareTo(right.AcquisitionNumber)),
			ImageSortOrder.SeriesAcquisitionImage => Then(left.AcquisitionNumber.CompareTo(right.AcquisitionNumber), left.InstanceNumber.CompareTo(right.InstanceNumber)),
			ImageSortOrder.InstanceTime => string.CompareOrdinal(left.InstanceCreationTime, right.InstanceCreationTime),
			ImageSortOrder.EchoTime => left.EchoTime.CompareTo(right.EchoTime),
			ImageSortOrder.SopInstanceUid => string.CompareOrdinal(left.SopInstanceUid, right.SopInstanceUid),
			_ => 0
		};
	}
}
