/*
 * Keeps the server's persistent state on disk under the user's application-data folder. Settings,
 * users, bans and channels go in one YAML file, and server and channel permission groups go in a
 * second YAML file. Group icons are loose files in an icons folder, and chat history is stored as
 * AES-encrypted YAML. The constructor creates the folders and loads the permission groups before
 * the server data, because loading server data attaches the group lists that were just read. Both
 * in-memory objects are shared and changed in place, and every mutating method rewrites its whole
 * file at once. Read and write failures are logged, not thrown, and a missing or unreadable file
 * is replaced by built-in defaults that are saved immediately.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using ZentaTec.Shared.Models;

namespace ZentaTec.Server.Services;

public class ServerDataService
{
    private readonly ILogger<ServerDataService> _logger;
    /// <summary>
    /// Root folder for every file this class touches; the constructor creates it if it is absent,
    /// so later writes need not.
    /// </summary>
    private readonly string _dataDirectory;
    private readonly string _serverDataPath;
    private readonly string _permissionGroupsPath;
    private readonly string _chatDataPath;
    private readonly string _iconsDirectory;
    private readonly ISerializer _yamlSerializer;
    private readonly IDeserializer _yamlDeserializer;
    
    /// <summary>
    /// Live server data; Load replaces the instance, while the other methods mutate it in place and
    /// then call Save.
    /// </summary>
    private ServerPersistentData _data;
    /// <summary>
    /// Live permission groups; after Load its two lists are the same List instances as the ones in
    /// _data.
    /// </summary>
    private PermissionGroupsData _permissionGroups;
    
    /// <summary>
    /// Key and IV used only by Encrypt and Decrypt for the chat-history file; a file written with
    /// one pair reads back only with the same pair, otherwise LoadChatHistory logs the error and
    /// returns an empty history.
    /// </summary>
    private static readonly byte[] EncryptionKey = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY!");
    private static readonly byte[] EncryptionIV = Encoding.UTF8.GetBytes("PLACEHOLDER_IV!!");
    
    /// <summary>
    /// Group ids looked up by value in the defaults, EnsureDefaultGroups and the protection rules;
    /// groups stored in existing files under another id are not matched by these lookups.
    /// </summary>
    public const string ServerAdminGroupId = "server-admin";
    public const string ModeratorGroupId = "moderator";
    public const string MemberGroupId = "member";
    public const string GuestGroupId = "guest";
    public const string ChannelAdminGroupId = "channel-admin";
    public const string ChannelModeratorGroupId = "channel-moderator";
    
    /// <summary>
    /// Returns the live object, not a copy; changes made through it reach disk only when Save is
    /// called.
    /// </summary>
    public ServerPersistentData Data => _data;
    /// <summary>
    /// Returns the live object; changes made through it reach disk only when SavePermissionGroups
    /// is called.
    /// </summary>
    public PermissionGroupsData PermissionGroups => _permissionGroups;
    public string IconsDirectory => _iconsDirectory;
    public string DataDirectory => _dataDirectory;

    public ServerDataService(ILogger<ServerDataService> logger)
    {
        _logger = logger;
        _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZentaTecServer"
        );
        
        if (!Directory.Exists(_dataDirectory))
        {
            Directory.CreateDirectory(_dataDirectory);
        }

        _iconsDirectory = Path.Combine(_dataDirectory, "Icons");
        if (!Directory.Exists(_iconsDirectory))
        {
            Directory.CreateDirectory(_iconsDirectory);
        }

        _serverDataPath = Path.Combine(_dataDirectory, "ServerData.yaml");
        _permissionGroupsPath = Path.Combine(_dataDirectory, "PermissionGroups.yaml");
        _chatDataPath = Path.Combine(_dataDirectory, "ServerChatData.VVOIP");

        // Camel case maps a property such as LastUsername to the key lastUsername in every YAML
        // file written here.
        _yamlSerializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        // Unknown keys are skipped instead of failing the load, and keys absent from a file keep
        // the property initializer values of the model classes.
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // Order matters: Load copies this object's lists into the server data, and its default
        // path does the same through CreateDefaultData, so the groups must already be loaded.
        _permissionGroups = LoadPermissionGroups();
        _data = Load();
    }

    /// <summary>
    /// Reads the group file and, on success, adds any missing required group through
    /// EnsureDefaultGroups. If the file is absent, the deserializer returns null, or parsing
    /// throws, it falls back to the built-in groups and writes them out, so a malformed file is
    /// overwritten by the defaults.
    /// </summary>
    public PermissionGroupsData LoadPermissionGroups()
    {
        try
        {
            if (File.Exists(_permissionGroupsPath))
            {
                var yaml = File.ReadAllText(_permissionGroupsPath);
                var permData = _yamlDeserializer.Deserialize<PermissionGroupsData>(yaml);
                
                if (permData != null)
                {
                    _permissionGroups = permData;
                    _logger.LogInformation("Loaded permission groups from {Path}", _permissionGroupsPath);
                    EnsureDefaultGroups();
                    return _permissionGroups;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load permission groups");
        }

        _permissionGroups = CreateDefaultPermissionGroups();
        SavePermissionGroups();
        return _permissionGroups;
    }

    /// <summary>
    /// Serializes the whole group set and overwrites the file; exceptions are logged and swallowed,
    /// so a caller cannot tell whether the write happened.
    /// </summary>
    public void SavePermissionGroups()
    {
        try
        {
            var yaml = _yamlSerializer.Serialize(_permissionGroups);
            File.WriteAllText(_permissionGroupsPath, yaml);
            _logger.LogDebug("Permission groups saved to {Path}", _permissionGroupsPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save permission groups");
        }
    }

    /// <summary>
    /// Repairs a loaded group file. The server-admin group is inserted if missing, and if no group
    /// is marked default, member becomes default, or else the last group does. Example: groups
    /// [server-admin, guest] with no default make guest the default. The file is rewritten only
    /// when a group was added or a default was set; forcing IsProtected on an existing admin group
    /// changes memory until the next save.
    /// </summary>
    private void EnsureDefaultGroups()
    {
        bool needsSave = false;
        
        var serverAdmin = _permissionGroups.ServerGroups.Find(g => g.Id == ServerAdminGroupId);
        if (serverAdmin == null)
        {
            // Inserted at index 0 so it leads the list order, and SortId 0 also places it first in
            // GetAllServerGroups.
            _permissionGroups.ServerGroups.Insert(0, new ServerGroupData
            {
                Id = ServerAdminGroupId,
                Name = "Server Admin",
                Permissions = ulong.MaxValue,
                Color = "#e74c3c",
                SortId = 0,
                IsDefault = false,
                IsProtected = true,
                Description = "Full server administration privileges"
            });
            needsSave = true;
        }
        else
        {
            serverAdmin.IsProtected = true;
        }

        if (!_permissionGroups.ServerGroups.Any(g => g.IsDefault))
        {
            var memberGroup = _permissionGroups.ServerGroups.Find(g => g.Id == MemberGroupId);
            if (memberGroup != null)
            {
                memberGroup.IsDefault = true;
                needsSave = true;
            }
            else if (_permissionGroups.ServerGroups.Count > 0)
            {
                _permissionGroups.ServerGroups.Last().IsDefault = true;
                needsSave = true;
            }
        }

        if (needsSave)
        {
            SavePermissionGroups();
        }
    }

    /// <summary>
    /// Built-in set: four server groups with SortId 0 to 3, where member is the default and only
    /// server-admin is protected, plus two channel groups. The server masks come from the
    /// Permission enum cast to ulong, with ulong.MaxValue setting all 64 bits for admin; the
    /// channel masks are literal numbers.
    /// </summary>
    private PermissionGroupsData CreateDefaultPermissionGroups()
    {
        return new PermissionGroupsData
        {
            ServerGroups = new List<ServerGroupData>
            {
                new ServerGroupData
                {
                    Id = ServerAdminGroupId,
                    Name = "Server Admin",
                    Permissions = ulong.MaxValue,
                    Color = "#e74c3c",
                    SortId = 0,
                    IsDefault = false,
                    IsProtected = true,
                    Description = "Full server administration privileges"
                },
                new ServerGroupData
                {
                    Id = ModeratorGroupId,
                    Name = "Moderator",
                    Permissions = (ulong)Permission.Moderator,
                    Color = "#9b59b6",
                    SortId = 1,
                    IsDefault = false,
                    Description = "Moderation capabilities including kick, mute, and channel management"
                },
                new ServerGroupData
                {
                    Id = MemberGroupId,
                    Name = "Member",
                    Permissions = (ulong)Permission.Member,
                    Color = "#3498db",
                    SortId = 2,
                    IsDefault = true,
                    Description = "Standard member with voice and chat privileges"
                },
                new ServerGroupData
                {
                    Id = GuestGroupId,
                    Name = "Guest",
                    Permissions = (ulong)Permission.Guest,
                    Color = "#95a5a6",
                    SortId = 3,
                    IsDefault = false,
                    Description = "Limited guest access"
                }
            },
            ChannelGroups = new List<ChannelGroupData>
            {
                new ChannelGroupData
                {
                    Id = ChannelAdminGroupId,
                    Name = "Channel Admin",
                    Permissions = 13730176, // ChannelAdmin group
                    SortId = 0,
                    Description = "Full control over a specific channel"
                },
                new ChannelGroupData
                {
                    Id = ChannelModeratorGroupId,
                    Name = "Channel Moderator",
                    Permissions = 8388992, // ChannelModerator group
                    SortId = 1,
                    Description = "Moderation capabilities within a specific channel"
                }
            }
        };
    }

    #region Server Data

    /// <summary>
    /// Reads the server-data file, then points its group lists at the lists in _permissionGroups,
    /// so a change through either object shows in the other. Expired bans are pruned right after
    /// loading, which may rewrite the file. A missing, null-yielding or unparseable file is
    /// replaced by defaults and saved.
    /// </summary>
    public ServerPersistentData Load()
    {
        try
        {
            if (File.Exists(_serverDataPath))
            {
                var yaml = File.ReadAllText(_serverDataPath);
                var data = _yamlDeserializer.Deserialize<ServerPersistentData>(yaml);
                
                if (data != null)
                {
                    _data = data;
                    _data.ServerGroups = _permissionGroups.ServerGroups;
                    _data.ChannelGroups = _permissionGroups.ChannelGroups;
                    _logger.LogInformation("Loaded server data from {Path}", _serverDataPath);
                    CleanupExpiredBans();
                    return _data;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load server data");
        }

        _data = CreateDefaultData();
        Save();
        return _data;
    }

    /// <summary>
    /// Writes a shallow copy whose group lists are empty, so groups live only in the
    /// permission-group file. Settings, users, bans and channels are the same references as in
    /// _data. Exceptions are logged, not rethrown.
    /// </summary>
    public void Save()
    {
        try
        {
            var dataToSave = new ServerPersistentData
            {
                ServerSettings = _data.ServerSettings,
                Users = _data.Users,
                Bans = _data.Bans,
                Channels = _data.Channels,
                ServerGroups = new List<ServerGroupData>(),
                ChannelGroups = new List<ChannelGroupData>()
            };
            
            var yaml = _yamlSerializer.Serialize(dataToSave);
            File.WriteAllText(_serverDataPath, yaml);
            _logger.LogDebug("Server data saved to {Path}", _serverDataPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save server data");
        }
    }

    /// <summary>
    /// Defaults used when no readable server-data file exists: no users or bans, one permanent
    /// voice channel with id "default" marked as the default channel, and group lists shared with
    /// _permissionGroups.
    /// </summary>
    private ServerPersistentData CreateDefaultData()
    {
        return new ServerPersistentData
        {
            ServerSettings = new ServerSettingsData
            {
                Name = "ZentaTec Server",
                Description = "A ZentaTec voice communication server",
                WelcomeMessage = "Welcome to ZentaTec!",
                MaxClients = 32,
                Port = 9987,
                VoicePort = 9988
            },
            ServerGroups = _permissionGroups.ServerGroups,
            ChannelGroups = _permissionGroups.ChannelGroups,
            Channels = new List<ChannelData>
            {
                new ChannelData
                {
                    Id = "default",
                    Name = "Lobby",
                    Description = "Default channel",
                    Type = "Voice",
                    IsDefault = true,
                    IsPermanent = true,
                    Position = 0
                }
            }
        };
    }

    #endregion

    #region Icon Management

    /// <summary>
    /// Stores an icon named groupId plus extension and returns that name for the group's
    /// IconFileName, or null on rejection or error. For example, "mod" and ".png" give "mod.png".
    /// Every existing file named groupId with any extension is deleted first, so replacing a .png
    /// with a .jpg leaves no stale file.
    /// </summary>
    public string? SaveGroupIcon(string groupId, byte[] iconData, string extension)
    {
        try
        {
            var fileName = $"{groupId}{extension}";
            var filePath = ResolveIconPath(fileName);
            // The bare id is checked as well because it alone forms the delete pattern below. For
            // example, groupId ".." with extension "/Icons/a.png" combines to a path inside the
            // folder, but ".." alone resolves to the parent and is rejected.
            if (filePath == null || ResolveIconPath(groupId) == null)
            {
                _logger.LogWarning("Rejected icon file name for group {GroupId}", groupId);
                return null;
            }

            var existingFiles = Directory.GetFiles(_iconsDirectory, $"{groupId}.*");
            foreach (var file in existingFiles)
            {
                File.Delete(file);
            }

            File.WriteAllBytes(filePath, iconData);
            
            _logger.LogInformation("Saved icon for group {GroupId}", groupId);
            return fileName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save icon for group {GroupId}", groupId);
            return null;
        }
    }

    /// <summary>
    /// Reads an icon by its stored name; null for an empty name, a name resolving outside the icons
    /// folder, a missing file or a read error.
    /// </summary>
    public byte[]? GetGroupIcon(string iconFileName)
    {
        try
        {
            if (string.IsNullOrEmpty(iconFileName)) return null;
            
            var filePath = ResolveIconPath(iconFileName);
            if (filePath != null && File.Exists(filePath))
            {
                return File.ReadAllBytes(filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load icon {FileName}", iconFileName);
        }
        return null;
    }

    /// <summary>
    /// Deletes an icon by name and reports whether a file was removed; false for null or empty
    /// names, names outside the folder, missing files and errors.
    /// </summary>
    public bool DeleteGroupIcon(string? iconFileName)
    {
        if (string.IsNullOrEmpty(iconFileName)) return false;
        
        try
        {
            var filePath = ResolveIconPath(iconFileName);
            if (filePath != null && File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.LogInformation("Deleted icon {FileName}", iconFileName);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete icon {FileName}", iconFileName);
        }
        return false;
    }

    /// <summary>
    /// Returns the absolute path only if it stays inside the icons folder, otherwise null.
    /// GetFullPath collapses ".." first, and the prefix carries a trailing separator so a sibling
    /// folder cannot pass. With folder /data/Icons, "a.png" gives /data/Icons/a.png, while
    /// "../x.png" and "../Icons2/a.png" are rejected. An empty name resolves to the folder itself,
    /// lacks the separator and is rejected. The comparison is ordinal, so case must match.
    /// </summary>
    private string? ResolveIconPath(string fileName)
    {
        var basePath = Path.GetFullPath(_iconsDirectory);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
        var prefix = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
    }

    #endregion

    #region User Management

    /// <summary>
    /// Linear search by exact UniqueId; null when the id is unknown.
    /// </summary>
    public UserData? GetUser(string uniqueId)
    {
        return _data.Users.Find(u => u.UniqueId == uniqueId);
    }

    /// <summary>
    /// Registers a first-time user in the default server group, or refreshes name, last-seen time
    /// and connection count for a known one. Either way the whole server-data file is rewritten. A
    /// new user's TotalConnections starts at 1 from the model default, so the next call makes it 2.
    /// </summary>
    public UserData GetOrCreateUser(string uniqueId, string username)
    {
        var user = GetUser(uniqueId);
        
        if (user == null)
        {
            var defaultGroup = GetDefaultServerGroup();
            
            user = new UserData
            {
                UniqueId = uniqueId,
                LastUsername = username,
                FirstSeen = DateTime.UtcNow,
                LastSeen = DateTime.UtcNow,
                ServerGroupIds = new List<string> { defaultGroup?.Id ?? MemberGroupId }
            };
            _data.Users.Add(user);
            Save();
            _logger.LogInformation("Created new user: {Username} ({UniqueId})", username, uniqueId);
        }
        else
        {
            user.LastUsername = username;
            user.LastSeen = DateTime.UtcNow;
            user.TotalConnections++;
            Save();
        }

        return user;
    }

    /// <summary>
    /// Replaces the stored user that has the same UniqueId with the given object and saves; an
    /// unknown id is ignored, so this cannot add users.
    /// </summary>
    public void UpdateUser(UserData user)
    {
        var index = _data.Users.FindIndex(u => u.UniqueId == user.UniqueId);
        if (index >= 0)
        {
            _data.Users[index] = user;
            Save();
        }
    }

    #endregion

    #region Ban Management

    /// <summary>
    /// Returns the first ban matching the user id, or the IP when the ban records one; a null
    /// ipAddress never matches by IP because the ban's address must be non-null and equal. Expired
    /// bans are pruned first, which may rewrite the file. A null ExpiresAt means permanent.
    /// </summary>
    public BanData? GetActiveBan(string uniqueId, string? ipAddress = null)
    {
        CleanupExpiredBans();
        return _data.Bans.Find(b => 
            (b.UniqueId == uniqueId || (b.IpAddress != null && b.IpAddress == ipAddress)) &&
            (b.ExpiresAt == null || b.ExpiresAt > DateTime.UtcNow));
    }

    public bool IsUserBanned(string uniqueId, string? ipAddress = null)
    {
        return GetActiveBan(uniqueId, ipAddress) != null;
    }

    /// <summary>
    /// Appends and saves; the log shows "Never" for a ban without an expiry.
    /// </summary>
    public void AddBan(BanData ban)
    {
        _data.Bans.Add(ban);
        Save();
        _logger.LogInformation("User banned: {UniqueId}, Reason: {Reason}, Expires: {Expires}", 
            ban.UniqueId, ban.Reason, ban.ExpiresAt?.ToString() ?? "Never");
    }

    /// <summary>
    /// Removes every ban carrying this id; the file is rewritten only if something was removed.
    /// </summary>
    public bool RemoveBan(string banId)
    {
        var removed = _data.Bans.RemoveAll(b => b.Id == banId) > 0;
        if (removed) Save();
        return removed;
    }

    /// <summary>
    /// Returns the live list after pruning; changes made to it are saved only by a later Save.
    /// </summary>
    public List<BanData> GetAllBans()
    {
        CleanupExpiredBans();
        return _data.Bans;
    }

    /// <summary>
    /// Drops bans whose expiry is at or before now and keeps permanent ones. It saves only when
    /// something was removed, so frequent calls cost no writes.
    /// </summary>
    private void CleanupExpiredBans()
    {
        var removed = _data.Bans.RemoveAll(b => b.ExpiresAt != null && b.ExpiresAt <= DateTime.UtcNow);
        if (removed > 0)
        {
            _logger.LogInformation("Cleaned up {Count} expired bans", removed);
            Save();
        }
    }

    #endregion

    #region Server Group Management

    public ServerGroupData? GetServerGroup(string id)
    {
        return _permissionGroups.ServerGroups.Find(g => g.Id == id);
    }

    /// <summary>
    /// First group flagged IsDefault in list order, else the last group, else null when the list is
    /// empty.
    /// </summary>
    public ServerGroupData? GetDefaultServerGroup()
    {
        return _permissionGroups.ServerGroups.Find(g => g.IsDefault) 
               ?? _permissionGroups.ServerGroups.LastOrDefault();
    }

    /// <summary>
    /// Looks up the server-admin group by id, falling back to the first group in list order.
    /// </summary>
    public ServerGroupData? GetServerAdminGroup()
    {
        return _permissionGroups.ServerGroups.Find(g => g.Id == ServerAdminGroupId)
               ?? _permissionGroups.ServerGroups.First();
    }

    /// <summary>
    /// Returns a new list sorted by SortId; the stored list keeps its own order.
    /// </summary>
    public List<ServerGroupData> GetAllServerGroups()
    {
        return _permissionGroups.ServerGroups.OrderBy(g => g.SortId).ToList();
    }

    /// <summary>
    /// The new group's SortId is the count before adding; with four groups it gets 4, which places
    /// it last when the existing ids are 0 to 3.
    /// </summary>
    public void AddServerGroup(ServerGroupData group)
    {
        group.SortId = _permissionGroups.ServerGroups.Count;
        _permissionGroups.ServerGroups.Add(group);
        SavePermissionGroups();
    }

    /// <summary>
    /// Replaces the stored group with the given object by id and saves; unknown ids are ignored.
    /// The admin group stays protected whatever the incoming object says, so an update cannot make
    /// it deletable.
    /// </summary>
    public void UpdateServerGroup(ServerGroupData group)
    {
        var index = _permissionGroups.ServerGroups.FindIndex(g => g.Id == group.Id);
        if (index >= 0)
        {
            if (group.Id == ServerAdminGroupId)
            {
                group.IsProtected = true;
            }
            _permissionGroups.ServerGroups[index] = group;
            SavePermissionGroups();
        }
    }

    /// <summary>
    /// Refuses unknown and protected groups. Otherwise it deletes the icon, removes the group and
    /// strips its id from every user. A user left with no groups gets the default group, which is
    /// looked up after removal, so a deleted default is never chosen. Example: a user in
    /// [moderator] loses moderator and receives member. Both files are saved.
    /// </summary>
    public bool DeleteServerGroup(string id)
    {
        var group = _permissionGroups.ServerGroups.Find(g => g.Id == id);
        if (group == null || group.IsProtected)
        {
            return false;
        }
        
        DeleteGroupIcon(group.IconFileName);
        
        var removed = _permissionGroups.ServerGroups.RemoveAll(g => g.Id == id) > 0;
        if (removed)
        {
            SavePermissionGroups();
            
            var defaultGroup = GetDefaultServerGroup();
            foreach (var user in _data.Users)
            {
                if (user.ServerGroupIds.Remove(id) && user.ServerGroupIds.Count == 0 && defaultGroup != null)
                {
                    user.ServerGroupIds.Add(defaultGroup.Id);
                }
            }
            Save();
        }
        return removed;
    }

    #endregion

    #region Channel Group Management

    public ChannelGroupData? GetChannelGroup(string id)
    {
        return _permissionGroups.ChannelGroups.Find(g => g.Id == id);
    }

    public List<ChannelGroupData> GetAllChannelGroups()
    {
        return _permissionGroups.ChannelGroups.OrderBy(g => g.SortId).ToList();
    }

    /// <summary>
    /// Same SortId rule as AddServerGroup: the count before adding.
    /// </summary>
    public void AddChannelGroup(ChannelGroupData group)
    {
        group.SortId = _permissionGroups.ChannelGroups.Count;
        _permissionGroups.ChannelGroups.Add(group);
        SavePermissionGroups();
    }

    /// <summary>
    /// Replaces the stored channel group by id and saves; unknown ids are ignored.
    /// </summary>
    public void UpdateChannelGroup(ChannelGroupData group)
    {
        var index = _permissionGroups.ChannelGroups.FindIndex(g => g.Id == group.Id);
        if (index >= 0)
        {
            _permissionGroups.ChannelGroups[index] = group;
            SavePermissionGroups();
        }
    }

    /// <summary>
    /// Deletes the icon, then removes every group with the id and saves only if one was removed.
    /// Unlike DeleteServerGroup, there is no protection check and no change to users.
    /// </summary>
    public bool DeleteChannelGroup(string id)
    {
        var group = _permissionGroups.ChannelGroups.Find(g => g.Id == id);
        if (group != null)
        {
            DeleteGroupIcon(group.IconFileName);
        }
        
        var removed = _permissionGroups.ChannelGroups.RemoveAll(g => g.Id == id) > 0;
        if (removed)
        {
            SavePermissionGroups();
        }
        return removed;
    }

    #endregion

    #region Channel Management

    /// <summary>
    /// Replaces the whole channel list with the given one and saves.
    /// </summary>
    public void SaveChannels(List<ChannelData> channels)
    {
        _data.Channels = channels;
        Save();
    }

    #endregion

    #region Server Settings

    /// <summary>
    /// Replaces the whole settings object and saves.
    /// </summary>
    public void UpdateServerSettings(ServerSettingsData settings)
    {
        _data.ServerSettings = settings;
        Save();
    }

    #endregion

    #region Chat History (Encrypted)

    /// <summary>
    /// Serializes the entire channel-to-messages map to YAML, encrypts it and overwrites the file;
    /// failures are logged only.
    /// </summary>
    public void SaveChatHistory(Dictionary<string, List<ChatMessageData>> channelChats)
    {
        try
        {
            var yaml = _yamlSerializer.Serialize(channelChats);
            var encryptedData = Encrypt(yaml);
            File.WriteAllBytes(_chatDataPath, encryptedData);
            _logger.LogDebug("Chat history saved");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save chat history");
        }
    }

    /// <summary>
    /// Reverses SaveChatHistory. A missing file, a decryption or parse failure, or a null result
    /// all yield an empty dictionary, so a caller cannot tell "no history" from "unreadable
    /// history".
    /// </summary>
    public Dictionary<string, List<ChatMessageData>> LoadChatHistory()
    {
        try
        {
            if (File.Exists(_chatDataPath))
            {
                var encryptedData = File.ReadAllBytes(_chatDataPath);
                var yaml = Decrypt(encryptedData);
                return _yamlDeserializer.Deserialize<Dictionary<string, List<ChatMessageData>>>(yaml) 
                       ?? new Dictionary<string, List<ChatMessageData>>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load chat history");
        }
        return new Dictionary<string, List<ChatMessageData>>();
    }

    /// <summary>
    /// Uses the defaults of Aes.Create, which are CBC with PKCS7 padding in .NET. The output is the
    /// UTF-8 length rounded up to the next 16-byte block, so 20 bytes become 32 and 32 become 48.
    /// </summary>
    private static byte[] Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.IV = EncryptionIV;
        
        using var encryptor = aes.CreateEncryptor();
        var bytes = Encoding.UTF8.GetBytes(plainText);
        return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Uses the same key, IV and defaults as Encrypt; a wrong key or a truncated file typically
    /// makes TransformFinalBlock throw, and LoadChatHistory catches that.
    /// </summary>
    private static string Decrypt(byte[] cipherBytes)
    {
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.IV = EncryptionIV;
        
        using var decryptor = aes.CreateDecryptor();
        var decrypted = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    #endregion
}

#region Data Models

/// <summary>
/// Shape of the permission-group file.
/// </summary>
public class PermissionGroupsData
{
    public List<ServerGroupData> ServerGroups { get; set; } = new();
    public List<ChannelGroupData> ChannelGroups { get; set; } = new();
}

/// <summary>
/// Shape of the server-data file.
/// </summary>
public class ServerPersistentData
{
    public ServerSettingsData ServerSettings { get; set; } = new();
    public List<UserData> Users { get; set; } = new();
    public List<BanData> Bans { get; set; } = new();
    /// <summary>
    /// Save writes these two lists empty; after loading, they are the lists held in
    /// PermissionGroupsData.
    /// </summary>
    public List<ServerGroupData> ServerGroups { get; set; } = new();
    public List<ChannelGroupData> ChannelGroups { get; set; } = new();
    public List<ChannelData> Channels { get; set; } = new();
}

public class ServerSettingsData
{
    public string Name { get; set; } = "ZentaTec Server";
    public string Description { get; set; } = "";
    public string WelcomeMessage { get; set; } = "Welcome!";
    public bool RequirePassword { get; set; } = false;
    public string? ServerPassword { get; set; }
    public string HostMessage { get; set; } = "";
    public string? IconUrl { get; set; }
    public int MaxClients { get; set; } = 32;
    public int Port { get; set; } = 9987;
    public int VoicePort { get; set; } = 9988;
    public string DefaultCodec { get; set; } = "OpusVoice";
    public int DefaultCodecQuality { get; set; } = 7;
}

/// <summary>
/// One known client; ServerGroupIds holds group ids, and DeleteServerGroup refills it with the
/// default group when it would become empty.
/// </summary>
public class UserData
{
    public string UniqueId { get; set; } = "";
    public string LastUsername { get; set; } = "";
    public List<string> ServerGroupIds { get; set; } = new();
    public Dictionary<string, List<string>> ChannelGroupIds { get; set; } = new();
    public DateTime FirstSeen { get; set; } = DateTime.UtcNow;
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public string? LastIpAddress { get; set; }
    public int TotalConnections { get; set; } = 1;
    public TimeSpan TotalOnlineTime { get; set; } = TimeSpan.Zero;
    public string? Description { get; set; }
    public bool IsTalkPowerGranted { get; set; } = false;
    public bool IsFoundingAdmin { get; set; } = false;
}

/// <summary>
/// A ban matches by UniqueId or IpAddress; a null ExpiresAt means it never expires.
/// </summary>
public class BanData
{
    /// <summary>
    /// Each new instance gets a fresh id, and a deserialized ban keeps the id from the file because
    /// the setter overwrites the initializer.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UniqueId { get; set; } = "";
    public string? IpAddress { get; set; }
    public string Username { get; set; } = "";
    public string? Reason { get; set; }
    public string BannedBy { get; set; } = "";
    public string BannedByName { get; set; } = "";
    public DateTime BannedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public BanDuration? Duration { get; set; }
}

public class BanDuration
{
    public int Years { get; set; }
    public int Days { get; set; }
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }

    /// <summary>
    /// Counts each year as 365 days; for example, Years 1, Days 2 and Hours 3 give 367 days and 3
    /// hours.
    /// </summary>
    public TimeSpan ToTimeSpan()
    {
        return TimeSpan.FromDays(Years * 365 + Days) +
               TimeSpan.FromHours(Hours) +
               TimeSpan.FromMinutes(Minutes) +
               TimeSpan.FromSeconds(Seconds);
    }

    /// <summary>
    /// Leaves Years at 0 and puts all whole days in Days, so 400 days gives Days 400. Milliseconds
    /// are dropped, so a round trip through ToTimeSpan can lose under a second.
    /// </summary>
    public static BanDuration FromTimeSpan(TimeSpan span)
    {
        return new BanDuration
        {
            Days = span.Days,
            Hours = span.Hours,
            Minutes = span.Minutes,
            Seconds = span.Seconds
        };
    }
}

/// <summary>
/// A server group: Permissions is a 64-bit flag mask, IsProtected blocks DeleteServerGroup, and
/// IconFileName is the name SaveGroupIcon returns.
/// </summary>
public class ServerGroupData
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ulong Permissions { get; set; } = 0;
    public string Color { get; set; } = "#ffffff";
    public int SortId { get; set; }
    public bool IsDefault { get; set; } = false;
    public bool IsProtected { get; set; } = false;
    public string? IconFileName { get; set; }
}

/// <summary>
/// A channel group; like server groups, it may carry an icon that DeleteChannelGroup removes.
/// </summary>
public class ChannelGroupData
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ulong Permissions { get; set; } = 0;
    public string? ChannelId { get; set; }
    public int SortId { get; set; }
    public string? IconFileName { get; set; }
}

/// <summary>
/// A channel; SubChannels nests further channels, which the serializer writes as nested YAML.
/// </summary>
public class ChannelData
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Topic { get; set; }
    public string Type { get; set; } = "Voice";
    public string? ParentId { get; set; }
    public bool IsPermanent { get; set; } = true;
    public string? Password { get; set; }
    public int MaxUsers { get; set; }
    public string Codec { get; set; } = "OpusVoice";
    public int CodecQuality { get; set; } = 7;
    public bool IsDefault { get; set; } = false;
    public int Position { get; set; }
    public bool IsModerated { get; set; } = false;
    public int NeededTalkPower { get; set; } = 0;
    public List<ChannelData> SubChannels { get; set; } = new();
}

/// <summary>
/// One chat message as stored inside the encrypted history map.
/// </summary>
public class ChatMessageData
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ChannelId { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public bool IsSystem { get; set; } = false;
}

#endregion
