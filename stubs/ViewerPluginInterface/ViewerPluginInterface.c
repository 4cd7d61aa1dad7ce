/*
 * Stand-in of ViewerPluginInterface.dll, the PACS report program's plug-in library that
 * PrineNia's Integration/PacsReport.cs loads from the program folder. The real report program
 * can't be had, so this plain library only answers the four calls the viewer makes:
 *  - VpInitialize accepts the viewer's callback table and succeeds;
 *  - VpFindStudyList finds no study: the stand-in holds no reports, so every search gets no list;
 *  - VpCloseStudyList frees that list;
 *  - VpShowReportWindow opens no window: it writes the report ID to standard error and succeeds.
 * The structures follow PacsReport.cs field for field (sequential layout, natural alignment).
 * Built on Linux with gcc by ViewerPluginInterface.targets; never shipped as the real plug-in.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct StudyFilter {
    unsigned int LimitCount;
    char PatientId[64];
    char PatientName[128];
    int Dates[9];
    char Modality[8];
    char StudyUid[128];
    char AccessionNumber[64];
    char Reserve[256];
} StudyFilter;

typedef struct InitializeInfo {
    void *SetKeyImage;
    void *GetWorkspace;
    void *SetWorkspace;
    void *DisplayStudy;
    void *QueryExit;
    void *SetAuthority;
    char Reserve[256];
} InitializeInfo;

typedef struct StudyData {
    struct StudyData *Next;
    char PatientId[32];
    char PatientName[64];
    int BirthDate[3];
    unsigned int Age;
    char Sex[4];
    int StudyDate[3];
    char Modality[8];
    char BodyPart[128];
    char StudyUid[128];
    int ExistReport;
    char StudyId[64];
    char ReportId[64];
    char ThumbnailPath[256];
    char WorkspaceFilePath[256];
    char Reserve[256];
} StudyData;

EXPORT int VpInitialize(InitializeInfo *info)
{
    return info != NULL;
}

EXPORT StudyData *VpFindStudyList(StudyFilter *filter)
{
    (void)filter;
    return NULL;
}

EXPORT int VpCloseStudyList(StudyData *list)
{
    while (list != NULL) {
        StudyData *next = list->Next;
        free(list);
        list = next;
    }
    return 1;
}

EXPORT int VpShowReportWindow(const char *reportId)
{
    if (reportId == NULL || reportId[0] == '\0')
        return 0;
    fprintf(stderr, "ViewerPluginInterface stand-in: report %s\n", reportId);
    return 1;
}
