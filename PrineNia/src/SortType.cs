namespace PrineNia
{
    /// <summary>
    /// スタートパラメータのソートの列挙子
    /// </summary>
    public enum SortType
    {
        /// <summary>
        ///　指定なし
        /// </summary>
        Unspecified = 0,

        /// <summary>
        ///　シリーズ番号、画像番号、アクイジション番号順
        /// </summary>
        SeriesNumberImageNumberAcquisitionNumber = 1,

        /// <summary>
        /// シリーズ番号、アクイジション番号、画像番号順
        /// </summary>
        SeriesNumberAcquisitionNumberImageNumber = 2,

        /// <summary>
        /// インスタンス時間順
        /// </summary>
        InstanceTime = 3,

        /// <summary>
        /// スライス位置順(0020,1041)
        /// </summary>
        SlicePosition = 4,

        /// <summary>
        /// エコー時間順(0018,0081)
        /// </summary>
        EchoTime = 5,

        /// <summary>
        /// 時間位置順(0018,1060)
        /// </summary>
        TimePosition = 6,

        /// <summary>
        /// 方向1
        /// </summary>
        PositionDegree1Degree2 = 7,

        /// <summary>
        /// 方向2
        /// </summary>
        PositionDegree2Degree1 = 8,

        /// <summary>
        /// 片側性(0020,0060)
        /// </summary>
        Laterality = 9,

        /// <summary>
        /// インスタンスUID順(0008,0018)
        /// </summary>
        SopInstanceUid = 10,

        /// <summary>
        /// 画像番号(0020,0013)
        /// </summary>
        ImageIndex = 11,

        /// <summary>
        /// ファイル名
        /// </summary>
        FileName = 12
    }
}
