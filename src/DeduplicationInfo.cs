using System.Linq;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

/// <summary>
/// Data dedup info
/// </summary>
public struct DeduplicationInfo
{
    /// <summary>
    /// VolumeId will look like "\\?\Volume{3d2da92d-0000-0000-0000-100000000000}"
    /// </summary>
    public string VolumeId;
    /// <summary>
    /// Vlume will look like "C:". 
    /// </summary>
    public string Volume;
    /// <summary>
    /// true: enables deduplication;false: disable deduplication
    /// </summary>
    public bool Enabled;
    /// <summary>
    /// A list of paths to exclude from
    ///  => By default, the following folders are excluded from deduplication on all
    ///  volumes
    /// 1. \System Volume Information
    /// 2. \$Recycle.Bin
    /// 3. \Windows
    /// 4. \Program Files
    /// 5. \Program Files (x86)
    /// 6. \ProgramData
    /// </summary>
    public string[] ExcludeFolder;
    /// <summary>
    /// A list of file types to exclude from deduplication
    /// 1. bak
    /// 2. docx
    /// 3. doc
    /// 4. xlsx 
    /// 5. xls
    /// 6. pptx
    /// 7. ppt
    /// 8. thmx
    /// 9. rtf
    /// </summary>
    public string[] ExcludeFileType;
    /// <summary>
    /// get default ExcludeFileType list 
    /// </summary>
    public string[] ExcludeFileTypeDefault;
    /// <summary>
    /// A list of file types that should not be compressed
    /// 1. 7z
    /// 2. aac
    /// 3. ace
    /// 4. asf
    /// 5. avi
    /// 6. flac
    /// 7. gif
    /// 8. gz
    /// 9. flv
    /// 10. jpg
    /// 11. mkv
    /// 12. mov
    /// 13. mp3 
    /// 14. ogg
    /// 15. pdf
    /// 16. png
    /// 17. rar
    /// 18. svgz
    /// 19. tif
    /// 20. wma
    /// 21. wmv
    /// 22. wmx
    /// 23. vob
    /// 24. mp4
    /// 25. mpg
    /// 26. mpeg
    /// 27. m4v
    /// 28. m2v
    /// </summary>
    public string[] NoCompressionFileType;
}
