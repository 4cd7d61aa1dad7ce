/*
 * Builds window-title text and a display record from a study, putting asterisks in place of the
 * identifying fields when identity is hidden.
 */
using PrineNia.Imaging;

namespace PrineNia.ViewModels;

public sealed record PatientInfo(string Name,string Id,string StudyDate,string Description,string BirthDate,string Sex,string Age)
{
    public static string FormatTitle(EnStudy? study,bool showPatientIdentity,int format)
    {
        if(study is null) return "PrineNia";
        string id=showPatientIdentity?study.PatientId:"******";
        // When identity is hidden, the name and the patient ID are masked in the title.
        string name=showPatientIdentity?study.PatientName:"******";
        // Example: ID "123", age "45Y" and sex "M" give "123(45Y,M)". Age and sex stay visible
        // even when identity is hidden.
        string meta=$"{id}({study.Age},{study.Sex})";
        // Format 0 or any unlisted value falls back to the last layout. Formats 5 and 6 leave out
        // age, sex and date.
        return format switch
        {
            1=>$"{name} - {meta} - {study.StudyDate}",
            2=>$"{study.StudyDate} - {name} - {meta}",
            3=>$"{study.StudyDate} - {meta} - {name}",
            4=>$"{meta} - {name}",
            5=>$"{name} - {id}",
            6=>$"{id} - {name}",
            _=>$"{meta} - {name} - {study.StudyDate}"
        };
    }

    /// <summary>
    /// A null study gives a record of empty strings. Otherwise the birth date is masked as well,
    /// alongside name and ID.
    /// </summary>
    public static PatientInfo FromStudy(EnStudy? study,bool showPatientIdentity)
        => study is null ? new("", "", "", "", "", "", "")
            : new(showPatientIdentity ? study.PatientName : "******",
                showPatientIdentity ? study.PatientId : "******",
                study.StudyDate,study.StudyDescription,
                showPatientIdentity ? study.BirthDate : "******", study.Sex, study.Age);
}
