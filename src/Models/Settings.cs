/*
 * Maps a row of the Settings table that holds application preferences, each with a default applied
 * at construction: preview mode on, system language, a fresh client Guid, stream overlay and
 * keep-screen-on on, a 10-second archive seek step, source key "all" and two camera columns.
 */
using MobileClientV2.Enums;
using SQLite;

namespace MobileClientV2.Models;

[Table("Settings")]
public class Settings
{
    private LanguageTypeEnum _language = LanguageTypeEnum.System;
    /// <summary>
    /// Each instance gets a new Guid, and loading a row replaces it with the stored value.
    /// </summary>
    private Guid _clientID = Guid.NewGuid();
    private bool _isPreviewMode = true;

    [PrimaryKey, AutoIncrement, Column("id")]
    public int ID { get; set; }

    /// <summary>
    /// The backing fields only hold defaults; these accessors add no logic.
    /// </summary>
    [NotNull, Column("ispreviewmode")]
    public bool IsPreviewMode
    {
        get
        {
            return _isPreviewMode;
        }
        set
        {
            _isPreviewMode = value;
        }
    }

    [NotNull, Column("ismjpegforced")]
    public bool IsMjpegForced { get; set; }

    [NotNull, Column("language")]
    public LanguageTypeEnum Language
    {
        get
        {
            return _language;
        }
        set
        {
            _language = value;
        }
    }

    [NotNull, Column("clientId")]
    public Guid ClientID
    {
        get
        {
            return _clientID;
        }
        set
        {
            _clientID = value;
        }
    }

    [NotNull, Column("islogenabled")]
    public bool IsDebugLogEnabled { get; set; }

    [NotNull, Column("ismtlsenabled")]
    public bool IsMtlsEnabled { get; set; }

    /// <summary>
    /// The path and password start as empty strings, not null.
    /// </summary>
    [NotNull, Column("mtlscertificatepath")]
    public string MtlsCertificatePath { get; set; } = string.Empty;

    [NotNull, Column("mtlscertificatepassword")]
    public string MtlsCertificatePassword { get; set; } = string.Empty;

    /// <summary>
    /// Invalid server certificates are refused by default.
    /// </summary>
    [NotNull, Column("allowinvalidservercertificate")]
    public bool AllowInvalidServerCertificate { get; set; }

    /// <summary>
    /// This column and most of the later ones lack NotNull, unlike the columns above.
    /// </summary>
    [Column("loadsharedviewprofiles")]
    public bool IsSharedViewProfilesNeedToLoad { get; set; }

    [Column("showstreaminfooverlay")]
    public bool ShowStreamInfoOverlay { get; set; } = true;

    [NotNull, Column("keepscreenon")]
    public bool KeepScreenOnWhileViewing { get; set; } = true;

    [Column("archiveseekstepseconds")]
    public int ArchiveSeekStepSeconds { get; set; } = 10;

    /// <summary>
    /// Starts as "all" with section 0.
    /// </summary>
    [Column("lastcamerassourcekey")]
    public string LastCamerasSourceKey { get; set; } = "all";

    [Column("lastcamerassourcesection")]
    public int LastCamerasSourceSection { get; set; } = 0;

    [Column("camerascolumncount")]
    public int CamerasColumnCount { get; set; } = 2;

    /// <summary>
    /// Without a Column attribute, sqlite-net stores this under its property name; it defaults to
    /// off.
    /// </summary>
    public bool IsMultiViewLowLatencyEnabled { get; set; } = false;
}
