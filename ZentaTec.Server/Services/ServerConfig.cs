/*
 * Holds the server's settings, each with a default in its property initializer, and moves them to
 * and from a YAML file. Load runs once while the host is built, and the instance it returns is
 * shared as a singleton; ServerHostedService reads its Port to start the server. The nested
 * ChannelConfig and GroupConfig lists describe the starting channel tree and permission groups,
 * and each entry carries its own defaults for anything the file leaves out.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using ZentaTec.Shared.Models;

namespace ZentaTec.Server.Services;

public class ServerConfig
{
    public string Name { get; set; } = "ZentaTec Server";
    public string Description { get; set; } = "A ZentaTec voice server";
    /// <summary>
    /// ServerHostedService passes this to VoipServer.StartAsync. Load runs only once, so an edit to
    /// the file takes effect only after a restart.
    /// </summary>
    public int Port { get; set; } = 9987;
    public int VoicePort { get; set; } = 9988;
    public string? Password { get; set; }
    public string WelcomeMessage { get; set; } = "Welcome to ZentaTec!";
    public string? HostMessage { get; set; }
    public int MaxClients { get; set; } = 32;
    public int ReservedSlots { get; set; } = 0;
    public bool SocialFeaturesEnabled { get; set; } = true;
    public ServerCodec DefaultCodec { get; set; } = ServerCodec.OpusVoice;
    public int DefaultCodecQuality { get; set; } = 7;
    public bool AntiFloodEnabled { get; set; } = true;
    public int AntiFloodPoints { get; set; } = 150;
    public int AntiFloodReducePerSecond { get; set; } = 5;
    public string? IconPath { get; set; }
    public string DataPath { get; set; } = "./data";
    public string? LogPath { get; set; }
    public ServerLogLevel LogLevel { get; set; } = ServerLogLevel.Information;
    
    /// <summary>
    /// In the defaults, Lobby is the only channel with IsDefault set. Gaming and Development each
    /// hold one level of sub-channels beneath them.
    /// </summary>
    public List<ChannelConfig> DefaultChannels { get; set; } = new()
    {
        new ChannelConfig { Name = "Lobby", IsDefault = true },
        new ChannelConfig 
        { 
            Name = "Gaming",
            SubChannels = new List<ChannelConfig>
            {
                new ChannelConfig { Name = "Game Room 1" },
                new ChannelConfig { Name = "Game Room 2" },
                new ChannelConfig { Name = "Game Room 3" }
            }
        },
        new ChannelConfig 
        { 
            Name = "Development",
            SubChannels = new List<ChannelConfig>
            {
                new ChannelConfig { Name = "Code Review" },
                new ChannelConfig { Name = "Testing" }
            }
        },
        new ChannelConfig { Name = "AFK" }
    };
    
    /// <summary>
    /// Only Server Admin lists Permission.Admin directly, so it is the one group that
    /// PermissionService.HasPermission lets through every channel deny. The Admin group names
    /// specific flags, so its checks still go flag by flag and can be overridden per channel.
    /// SortId runs from 0 for Server Admin to 100 for Guest, and Member is the only group with
    /// IsDefault set.
    /// </summary>
    public List<GroupConfig> DefaultGroups { get; set; } = new()
    {
        new GroupConfig 
        { 
            // The complement of None sets every bit, giving this group every flag, Admin included.
            Name = "Server Admin", 
            Permissions = ~Permission.None, 
            Color = "#e74c3c", 
            SortId = 0 
        },
        new GroupConfig 
        { 
            Name = "Admin", 
            Permissions = Permission.CreateChannel | Permission.EditChannel | Permission.DeleteChannel |
                         Permission.MoveChannel | Permission.KickUser | Permission.BanUser |
                         Permission.EditServer, 
            Color = "#f39c12", 
            SortId = 1 
        },
        new GroupConfig 
        { 
            Name = "Moderator", 
            Permissions = Permission.KickUser | Permission.ViewChannel | Permission.SendMessages,
            Color = "#9b59b6", 
            SortId = 2 
        },
        new GroupConfig 
        { 
            Name = "Member", 
            Permissions = Permission.Connect | Permission.Talk | Permission.SendMessages | Permission.ViewChannel, 
            IsDefault = true, 
            SortId = 10 
        },
        new GroupConfig 
        { 
            Name = "Guest", 
            Permissions = Permission.Connect | Permission.ViewChannel | Permission.Talk,
            SortId = 100 
        }
    };

    /// <summary>
    /// A relative path resolves against the process working directory, so the file that is read or
    /// created depends on where the server is launched.
    /// </summary>
    public static ServerConfig Load(string path = "server.yaml")
    {
        // On first run the defaults are written to disk, so the file can be edited later.
        if (!File.Exists(path))
        {
            var defaultConfig = new ServerConfig();
            // A failed write throws out of Load, and with it out of host setup, before any
            // defaults are returned.
            defaultConfig.Save(path);
            return defaultConfig;
        }
        
        var yaml = File.ReadAllText(path);
        // Keys are read in camelCase, matching what Save writes, so a file written here loads back
        // the same way.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
            
        // An empty YAML document deserializes to null, and falls back to defaults. Keys that are
        // missing keep their property initializers.
        return deserializer.Deserialize<ServerConfig>(yaml) ?? new ServerConfig();
    }
    
    public void Save(string path = "server.yaml")
    {
        var serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
            
        var yaml = serializer.Serialize(this);
        // Overwrites the whole file, so comments or extra keys in the existing file are lost.
        File.WriteAllText(path, yaml);
    }
}

public class ChannelConfig
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ChannelType Type { get; set; } = ChannelType.Voice;
    public string? Password { get; set; }
    /// <summary>
    /// 0 is stored as given and has no meaning assigned here.
    /// </summary>
    public int MaxUsers { get; set; } = 0;
    public bool IsDefault { get; set; } = false;
    public bool IsPermanent { get; set; } = true;
    /// <summary>
    /// Null means the channel has no children. Each child is another ChannelConfig, so the tree can
    /// nest to any depth.
    /// </summary>
    public List<ChannelConfig>? SubChannels { get; set; }
}

public class GroupConfig
{
    public string Name { get; set; } = string.Empty;
    public Permission Permissions { get; set; } = Permission.None;
    public string? Color { get; set; }
    public int SortId { get; set; } = 0;
    public bool IsDefault { get; set; } = false;
}
