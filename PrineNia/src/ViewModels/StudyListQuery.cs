/*
 * Filters studies by modality and optionally orders them by one key, returning a new list.
 */
using PrineNia.Imaging;

namespace PrineNia.ViewModels;

public static class StudyListQuery
{
    public static List<EnStudy> Apply(IEnumerable<EnStudy> studies, IReadOnlySet<string> modalities, int sortType, bool ascending)
    {
        // An empty modality set means no filter.
        var selected = studies.Where(study => modalities.Count == 0 || modalities.Contains(study.Modality));
        // Sort type 4 compares image counts as numbers.
        if (sortType == 4) return (ascending ? selected.OrderBy(study => study.ImageCount) : selected.OrderByDescending(study => study.ImageCount)).ToList();
        Func<EnStudy, string>? key = sortType switch
        {
            1 => study => study.StudyDate,
            2 => study => study.Modality,
            3 => study => study.StudyDescription,
            _ => null
        };
        // An unlisted sort type keeps the input order.
        if (key is null) return selected.ToList();
        // Strings compare by current-culture rules. OrderBy is stable, so equal keys keep their
        // input order.
        return (ascending ? selected.OrderBy(key, StringComparer.CurrentCulture) : selected.OrderByDescending(key, StringComparer.CurrentCulture)).ToList();
    }
}
