/*
 * Runs a voice chat server: one HttpListener takes WebSocket control connections and answers other
 * HTTP requests with a JSON status, and one UdpClient carries voice. The constructor loads groups,
 * channels and chat history, and StartAsync must run before anything else because it binds the
 * sockets and starts the accept, voice-receive and housekeeping loops. Each connection's messages
 * are decoded in HandleClient and routed by ProcessMessage to a handler. Handlers check the
 * caller's EffectivePermissions, change the in-memory _serverInfo model, write lasting changes
 * through ServerDataService, and broadcast notifications. Voice from a UDP endpoint, once bound by
 * a session-token init packet, or from a WebSocket relay, is forwarded to the sender's channel
 * members over each member's own transport.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Server.Services;

/// <summary>
/// One instance serves every connection. Handler calls for different clients run on separate tasks
/// and share the fields below, so the same User, Channel and group objects are reached from many
/// connections at once.
/// </summary>
public class VoipServer
{
    /// <summary>
    /// Keys are User.Id strings. The UDP path looks senders up by the Guid in a voice packet turned
    /// into a string, so these keys must be in that same Guid string form.
    /// </summary>
    private readonly ILogger<VoipServer> _logger;
    private readonly ServerConfig _config;
    private readonly ServerDataService _dataService;
    private readonly PermissionService _permissionService;
    private readonly ChannelService _channelService;
    private readonly UserService _userService;
    private readonly ConcurrentDictionary<string, ConnectedClient> _clients = new();
    /// <summary>
    /// Maps a session token to the owning user's id. An entry is added when a connect succeeds and
    /// removed on disconnect. A UDP init packet shows a token from here to bind its source endpoint
    /// to that user.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sessionTokens = new();
    /// <summary>
    /// Keys that can be redeemed for server admin. They are kept only in this dictionary, and
    /// HandleTokenUse removes a key when it is used, so each key works once.
    /// </summary>
    private readonly ConcurrentDictionary<string, PermissionKeyInfo> _permissionKeys = new();
    /// <summary>
    /// Chat history per channel id, filled at construction and by StoreChatMessage. Each list is
    /// capped at 1000 entries, and ChatHistoryRequest pages through it.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<ChatMessageData>> _chatHistory = new();
    /// <summary>
    /// Channel passwords by channel id. The Channel objects built in this class only set
    /// IsPasswordProtected; the password text is looked up here for join checks and written out by
    /// ConvertChannelToData.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _channelPasswords = new();
    /// <summary>One send at a time per WebSocket, as WebSocket allows no parallel sends</summary>
    private readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sendLocks = new();

    /// <summary>
    /// Longest control message taken from a client, in characters: room for a 1 MB group icon in
    /// base64 with the rest of its message
    /// </summary>
    private const int MaxMessageLength = 2 * 1024 * 1024;

    /// <summary>
    /// Created in StartAsync and replaced once if binding to all interfaces fails. Stopped in
    /// StopAsync, which also ends the accept loop.
    /// </summary>
    private HttpListener? _httpListener;
    /// <summary>
    /// Bound to _config.VoicePort in StartAsync. It receives every voice datagram and sends the UDP
    /// forwards and init acknowledgements.
    /// </summary>
    private UdpClient? _udpClient;
    /// <summary>
    /// Linked to the token passed to StartAsync, so either that token or StopAsync cancels all
    /// three background loops.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Checked by every background loop together with the token. StopAsync clears it before
    /// cancelling.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// The live model: channel tree, server groups, connected users and in-memory bans. It is sent
    /// whole in ConnectResponse and ServerStateUpdate, so changes made to it reach clients through
    /// those messages.
    /// </summary>
    private readonly Shared.Models.Server _serverInfo;
    /// <summary>
    /// Set when StartAsync runs. The status endpoint, GetServerStatus and UpdateLoop measure uptime
    /// from it.
    /// </summary>
    private DateTime _startTime;

    public VoipServer(
        ILogger<VoipServer> logger,
        ServerConfig config,
        ServerDataService dataService,
        PermissionService permissionService,
        ChannelService channelService,
        UserService userService)
    {
        _logger = logger;
        _config = config;
        _dataService = dataService;
        _permissionService = permissionService;
        _channelService = channelService;
        _userService = userService;

        // Settings are read once here. Later changes made through HandleUpdateServerSettings copy
        // only name, description, messages and MaxClients back into _serverInfo.
        var settings = _dataService.Data.ServerSettings;
        // The advertised Port and VoicePort come from the stored settings, while StartAsync binds
        // its port argument and _config.VoicePort. A DefaultCodec string that does not parse as a
        // ServerCodec name becomes OpusVoice.
        _serverInfo = new Shared.Models.Server
        {
            Name = settings.Name,
            Description = settings.Description,
            Port = settings.Port,
            VoicePort = settings.VoicePort,
            WelcomeMessage = settings.WelcomeMessage,
            HostMessage = settings.HostMessage,
            MaxClients = settings.MaxClients,
            SocialFeaturesEnabled = config.SocialFeaturesEnabled,
            DefaultCodec = Enum.TryParse<ServerCodec>(settings.DefaultCodec, out var c) ? c : ServerCodec.OpusVoice,
            DefaultCodecQuality = settings.DefaultCodecQuality
        };

        // These three calls depend only on the data service, not on each other. All of them must
        // finish before StartAsync, because connect handling reads the groups and channels they
        // fill.
        InitializeServerGroups();
        InitializeChannels();
        LoadChatHistory();
    }

    /// <summary>
    /// Each loaded list is stored by reference, so later appends in StoreChatMessage go into the
    /// very list objects the data service returned.
    /// </summary>
    private void LoadChatHistory()
    {
        var history = _dataService.LoadChatHistory();
        foreach (var kvp in history)
        {
            _chatHistory[kvp.Key] = kvp.Value;
        }
        _logger.LogInformation("Loaded chat history for {Count} channels", history.Count);
    }

    /// <summary>
    /// Copies only the outer map into a plain Dictionary for the data service; the message lists
    /// inside are the live ones. Every channel is written each time, not just the one that grew.
    /// </summary>
    private void SaveChatHistory()
    {
        var history = new Dictionary<string, List<ChatMessageData>>();
        foreach (var kvp in _chatHistory)
        {
            history[kvp.Key] = kvp.Value;
        }
        _dataService.SaveChatHistory(history);
    }

    /// <summary>
    /// Rewrites the whole channel tree from the root list each time. Create, delete and edit
    /// handlers call it right after changing the tree, so the stored copy matches the in-memory
    /// one.
    /// </summary>
    private void SaveChannelsToPersistence()
    {
        var channels = new List<ChannelData>();
        foreach (var channel in _serverInfo.Channels)
        {
            channels.Add(ConvertChannelToData(channel));
        }
        _dataService.SaveChannels(channels);
        _logger.LogInformation("Saved {Count} channels to persistent storage", channels.Count);
    }

    /// <summary>
    /// Walks the tree depth-first, so children are nested under their parent's ChannelData. Enums
    /// are stored as their names so CreateChannelFromData can parse them back, and the password
    /// comes from _channelPasswords, not from the Channel.
    /// </summary>
    private ChannelData ConvertChannelToData(Channel channel)
    {
        var data = new ChannelData
        {
            Id = channel.Id,
            Name = channel.Name,
            Description = channel.Description,
            Topic = channel.Topic,
            ParentId = channel.ParentId,
            Type = channel.Type.ToString(),
            Password = GetChannelPassword(channel.Id),
            MaxUsers = channel.MaxUsers,
            IsDefault = channel.IsDefault,
            IsPermanent = channel.IsPermanent,
            Position = channel.Position,
            Codec = channel.Codec.ToString(),
            CodecQuality = channel.CodecQuality,
            IsModerated = channel.IsModerated,
            NeededTalkPower = channel.NeededTalkPower
        };
        foreach (var sub in channel.SubChannels)
        {
            data.SubChannels.Add(ConvertChannelToData(sub));
        }
        return data;
    }

    /// <summary>
    /// Stored permissions are a number cast straight to the Permission flags. The icon is fetched
    /// by file name from the data service, so a group without an icon file gets whatever
    /// GetGroupIcon returns for that name.
    /// </summary>
    private void InitializeServerGroups()
    {
        foreach (var groupData in _dataService.Data.ServerGroups)
        {
            var group = new ServerGroup
            {
                Id = groupData.Id,
                Name = groupData.Name,
                Description = groupData.Description,
                Permissions = (Permission)groupData.Permissions,
                Color = groupData.Color,
                SortId = groupData.SortId,
                IsDefault = groupData.IsDefault,
                IsProtected = groupData.IsProtected,
                IconData = _dataService.GetGroupIcon(groupData.IconFileName)
            };
            _serverInfo.ServerGroups.Add(group);
        }
        _logger.LogInformation("Loaded {Count} server groups", _serverInfo.ServerGroups.Count);
    }

    /// <summary>
    /// Only top-level entries go into _serverInfo.Channels. Sub-channels are attached to their
    /// parent inside CreateChannelFromData.
    /// </summary>
    private void InitializeChannels()
    {
        foreach (var channelData in _dataService.Data.Channels)
        {
            var channel = CreateChannelFromData(channelData, null);
            _serverInfo.Channels.Add(channel);
        }
        _logger.LogInformation("Loaded {Count} channels", _serverInfo.Channels.Count);
    }

    /// <summary>
    /// Recursive. Sub-channels get their parent's Id through parentId, while a root, called with
    /// null, keeps its stored ParentId. Unknown Type or Codec names fall back to Voice and
    /// OpusVoice. IsPasswordProtected is true only for a non-empty password, and SetChannelPassword
    /// records the password under the channel id.
    /// </summary>
    private Channel CreateChannelFromData(ChannelData data, string? parentId)
    {
        var channel = new Channel
        {
            Id = data.Id,
            Name = data.Name,
            Description = data.Description,
            Topic = data.Topic,
            Type = Enum.TryParse<ChannelType>(data.Type, out var type) ? type : ChannelType.Voice,
            Codec = Enum.TryParse<ChannelCodec>(data.Codec, out var codec) ? codec : ChannelCodec.OpusVoice,
            CodecQuality = data.CodecQuality,
            ParentId = parentId ?? data.ParentId,
            IsPasswordProtected = !string.IsNullOrEmpty(data.Password),
            MaxUsers = data.MaxUsers,
            IsDefault = data.IsDefault,
            IsPermanent = data.IsPermanent,
            Position = data.Position,
            IsModerated = data.IsModerated,
            NeededTalkPower = data.NeededTalkPower
        };
        SetChannelPassword(channel.Id, data.Password);

        // The recursion passes channel.Id, which is read from the stored data, so the parent links
        // of a stored tree survive a reload unchanged.
        foreach (var subData in data.SubChannels)
        {
            var subChannel = CreateChannelFromData(subData, channel.Id);
            channel.SubChannels.Add(subChannel);
        }

        return channel;
    }

    /// <summary>
    /// The position counter is shared by reference across the whole recursion, so positions are
    /// numbered depth-first. For example, roots A (children B, C) and D get A=0, B=1, C=2, D=3. The
    /// Id comes from Channel's own initializer, because none is copied from config.
    /// </summary>
    private Channel CreateChannelFromConfig(ChannelConfig config, string? parentId, ref int position)
    {
        var channel = new Channel
        {
            Name = config.Name,
            Description = config.Description,
            Type = config.Type,
            ParentId = parentId,
            IsPasswordProtected = !string.IsNullOrEmpty(config.Password),
            MaxUsers = config.MaxUsers,
            IsDefault = config.IsDefault,
            IsPermanent = config.IsPermanent,
            Position = position++
        };
        SetChannelPassword(channel.Id, config.Password);

        if (config.SubChannels != null)
        {
            foreach (var subConfig in config.SubChannels)
            {
                var subChannel = CreateChannelFromConfig(subConfig, channel.Id, ref position);
                channel.SubChannels.Add(subChannel);
            }
        }

        return channel;
    }

    /// <summary>
    /// Must run once before clients can connect. _isRunning and _startTime are set before the loops
    /// start, so the loop conditions pass on their first check.
    /// </summary>
    public async Task StartAsync(int port, CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _isRunning = true;
        _startTime = DateTime.UtcNow;

        _httpListener = new HttpListener();
        try
        {
            // The "+" prefix listens on every host name and address. Registering it without a URL
            // reservation raises HttpListenerException, which leads to the localhost fallback
            // below.
            _httpListener.Prefixes.Add($"http://+:{port}/");
            _httpListener.Start();
            _logger.LogInformation("WebSocket server listening on all interfaces, port {Port}", port);
        }
        catch (HttpListenerException ex)
        {
            _logger.LogWarning("Cannot bind to all interfaces (requires admin): {Message}. Falling back to localhost only.", ex.Message);
            _logger.LogWarning("For LAN/WAN access, run as administrator or use: netsh http add urlacl url=http://+:{Port}/ user=Everyone", port);
            // A new listener is needed because the failed one still holds the "+" prefix in its
            // Prefixes collection. If this second Start also fails, the exception leaves
            // StartAsync.
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add($"http://localhost:{port}/");
            _httpListener.Start();
            _logger.LogInformation("WebSocket server listening on localhost:{Port} ONLY - LAN/WAN clients cannot connect!", port);
        }

        // Listens on every IPv4 address. If the port is already taken, the SocketException from
        // this constructor leaves StartAsync after the HTTP listener has already started.
        _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, _config.VoicePort));
        _logger.LogInformation("UDP voice server listening on 0.0.0.0:{Port}", _config.VoicePort);

        // The three loops run unawaited. An exception that ends one of them is not seen by the
        // caller, so a loop that dies stops quietly apart from what it logged itself.
        _ = Task.Run(() => AcceptWebSocketConnections(_cts.Token), _cts.Token);
        _ = Task.Run(() => ReceiveVoiceData(_cts.Token), _cts.Token);
        _ = Task.Run(() => UpdateLoop(_cts.Token), _cts.Token);

        _logger.LogInformation("Server started successfully");
    }

    /// <summary>
    /// Cancelling first makes the loops and each HandleClient stop. Clients are then told and
    /// closed in parallel, and each failure is swallowed so one dead socket does not stop the rest.
    /// _clients is cleared directly, without HandleClientDisconnect, so no Disconnected broadcasts
    /// go out here.
    /// </summary>
    public async Task StopAsync()
    {
        _isRunning = false;
        _cts?.Cancel();

        await Task.WhenAll(_clients.Values.Select(async client =>
        {
            try
            {
                var disconnect = new DisconnectRequest { Reason = "Server shutting down" };
                await SendMessage(client.WebSocket, disconnect);
                await client.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server shutting down", CancellationToken.None);
            }
            catch { }
        }));

        _clients.Clear();
        // Stopping the listener ends a pending GetContextAsync, and closing the UdpClient ends a
        // pending ReceiveAsync, so neither background loop is left waiting.
        _httpListener?.Stop();
        _udpClient?.Close();

        _logger.LogInformation("Server stopped");
    }

    /// <summary>
    /// GetContextAsync takes no token, so after Stop the pending call throws. The catch filter then
    /// fails because the token is cancelled, and the exception ends this task. Before cancellation,
    /// errors are only logged and the loop goes on.
    /// </summary>
    private async Task AcceptWebSocketConnections(CancellationToken cancellationToken)
    {
        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                var context = await _httpListener!.GetContextAsync();

                if (context.Request.IsWebSocketRequest)
                {
                    // No sub-protocol is negotiated. Each client gets its own task with the shared
                    // token, so the accept loop returns at once to wait for the next connection.
                    var wsContext = await context.AcceptWebSocketAsync(null);
                    _ = Task.Run(() => HandleClient(wsContext.WebSocket, context.Request.RemoteEndPoint, cancellationToken), cancellationToken);
                }
                else
                {
                    // Any plain HTTP request gets a status object. Uptime is formatted as
                    // days.hh:mm:ss, so 1 day 2 h 3 min 4 s gives "1.02:03:04".
                    var info = new { ServerName = _serverInfo.Name, Clients = _clients.Count, MaxClients = _serverInfo.MaxClients, Uptime = (DateTime.UtcNow - _startTime).ToString(@"d\.hh\:mm\:ss") };
                    var response = JsonSerializer.Serialize(info);
                    var buffer = Encoding.UTF8.GetBytes(response);
                    context.Response.ContentType = "application/json";
                    // The length is set before writing, so the response is sent with a fixed
                    // Content-Length and Close ends it.
                    context.Response.ContentLength64 = buffer.Length;
                    await context.Response.OutputStream.WriteAsync(buffer);
                    context.Response.Close();
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error accepting connection");
            }
        }
    }

    /// <summary>
    /// Runs one connection's receive loop. client is the connection's session state: null until a
    /// ConnectRequest succeeds, replaced by whatever ProcessMessage returns, and reset to null by a
    /// DisconnectRequest. The finally block removes a connected user however the loop ends.
    /// </summary>
    private async Task HandleClient(WebSocket webSocket, IPEndPoint? remoteEndpoint, CancellationToken cancellationToken)
    {
        // Frames larger than 8 KB arrive as several ReceiveAsync results that share this buffer,
        // so each piece is decoded and appended before the next receive overwrites it.
        var buffer = new byte[8192];
        ConnectedClient? client = null;
        var messageBuilder = new StringBuilder();

        try
        {
            try
            {
                while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    // A close frame ends the loop without a reply. Cleanup happens in the finally
                    // block.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    // Binary frames are read and dropped. Only text frames build control messages.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        // The limit counts characters after each piece is added. Its 2,097,152
                        // characters equal 256 full 8 KB single-byte pieces, so the 257th full
                        // piece of one message closes the socket with MessageTooBig.
                        if (messageBuilder.Length > MaxMessageLength)
                        {
                            await webSocket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too big", cancellationToken);
                            break;
                        }
                        if (result.EndOfMessage)
                        {
                            // The builder is cleared before decoding, so a message that fails to
                            // decode does not spill into the next one.
                            var json = messageBuilder.ToString();
                            messageBuilder.Clear();
                            // A message that decodes to null is dropped without any reply to the
                            // client.
                            var message = VoipMessage.Deserialize(json);
                            if (message != null)
                            {
                                client = await ProcessMessage(message, webSocket, client, remoteEndpoint);
                            }
                        }
                    }
                }
            }
            catch (WebSocketException wsEx) when (wsEx.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
            {
                // A client that drops the TCP connection without a close frame ends here and is
                // only logged at debug level.
                _logger.LogDebug("Client disconnected unexpectedly");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex.InnerException is HttpListenerException)
            {
                // HttpListener reports a torn-down connection as an exception with an
                // HttpListenerException inside. That case is treated as a normal disconnect.
                _logger.LogDebug("Client connection aborted");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Other errors are logged only while the server runs. After cancellation they are
                // not caught here, but the finally block still cleans up.
                _logger.LogWarning(ex, "Error handling client: {Message}", ex.Message);
            }
        }
        finally
        {
            if (client != null)
            {
                await HandleClientDisconnect(client);
            }
        }
    }

    /// <summary>
    /// Removes the user from _clients, the connected list, the token map and their channel before
    /// broadcasting. Because of that order, the leaving client is not among the recipients of its
    /// own Disconnected notice. A user with no channel searches for "" and finds nothing.
    /// </summary>
    private async Task HandleClientDisconnect(ConnectedClient client)
    {
        _clients.TryRemove(client.User.Id, out _);
        _serverInfo.ConnectedUsers.RemoveAll(u => u.Id == client.User.Id);
        _sessionTokens.TryRemove(client.SessionToken, out _);

        var channel = _serverInfo.GetChannelById(client.User.CurrentChannelId ?? "");
        channel?.Users.RemoveAll(u => u.Id == client.User.Id);

        await BroadcastUserUpdate(client.User, UserUpdateType.Disconnected);
        _logger.LogInformation("Client {Username} disconnected", client.User.Username);
    }

    /// <summary>
    /// Only ConnectRequest, DisconnectRequest and PingPacket are handled before a successful
    /// connect. Every other type needs a non-null client and falls through silently otherwise. The
    /// return value becomes the connection's client: a new client or null from HandleConnect, null
    /// after a disconnect, and the same client otherwise.
    /// </summary>
    private async Task<ConnectedClient?> ProcessMessage(VoipMessage message, WebSocket webSocket, ConnectedClient? client, IPEndPoint? remoteEndpoint)
    {
        switch (message)
        {
            case ConnectRequest connect:
                return await HandleConnect(connect, webSocket, remoteEndpoint);
            case DisconnectRequest:
                if (client != null) await HandleClientDisconnect(client);
                return null;
            case JoinChannelRequest join when client != null:
                await HandleJoinChannel(client, join);
                break;
            case LeaveChannelRequest leave when client != null:
                await HandleLeaveChannel(client, leave);
                break;
            case ChatMessagePacket chat when client != null:
                await HandleChatMessage(client, chat);
                break;
            case MuteRequest mute when client != null:
                await HandleMute(client, mute);
                break;
            case DeafenRequest deafen when client != null:
                await HandleDeafen(client, deafen);
                break;
            case MoveUserRequest move when client != null:
                await HandleMoveUser(client, move);
                break;
            case KickUserRequest kick when client != null:
                await HandleKickUser(client, kick);
                break;
            case BanUserRequest ban when client != null:
                await HandleBanUser(client, ban);
                break;
            case CreateChannelRequest create when client != null:
                await HandleCreateChannel(client, create);
                break;
            case DeleteChannelRequest delete when client != null:
                await HandleDeleteChannel(client, delete);
                break;
            case EditChannelRequest edit when client != null:
                await HandleEditChannel(client, edit);
                break;
            case PokeRequest poke when client != null:
                await HandlePoke(client, poke);
                break;
            case ServerGroupAssignRequest groupReq when client != null:
                await HandleGroupAssign(client, groupReq);
                break;
            case PingPacket ping:
                // Pings are answered whether or not the connection has logged in. The client's
                // time is echoed back with the server's Unix time in milliseconds, so the client
                // can measure round trip and clock offset.
                await SendMessage(webSocket, new PongPacket { ClientTime = ping.ClientTime, ServerTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                break;
            case VoiceStateUpdate voice when client != null:
                await HandleVoiceState(client, voice);
                break;
            case TokenUseRequest tokenReq when client != null:
                await HandleTokenUse(client, tokenReq);
                break;
            case ServerSettingsRequest when client != null:
                await HandleServerSettingsRequest(client);
                break;
            case UpdateServerSettingsRequest settingsReq when client != null:
                await HandleUpdateServerSettings(client, settingsReq);
                break;
            case BanListRequest when client != null:
                await HandleBanListRequest(client);
                break;
            case UnbanRequest unbanReq when client != null:
                await HandleUnbanRequest(client, unbanReq);
                break;
            case CreateServerGroupRequest createGroupReq when client != null:
                await HandleCreateServerGroup(client, createGroupReq);
                break;
            case EditServerGroupRequest editGroupReq when client != null:
                await HandleEditServerGroup(client, editGroupReq);
                break;
            case DeleteServerGroupRequest deleteGroupReq when client != null:
                await HandleDeleteServerGroup(client, deleteGroupReq);
                break;
            case ServerGroupListRequest when client != null:
                await HandleServerGroupListRequest(client);
                break;
            case ChatHistoryRequest chatHistReq when client != null:
                await HandleChatHistoryRequest(client, chatHistReq);
                break;
            case GrantTalkPowerRequest talkPowerReq when client != null:
                await HandleGrantTalkPower(client, talkPowerReq);
                break;
            case RevokeTalkPowerRequest revokeTalkReq when client != null:
                await HandleRevokeTalkPower(client, revokeTalkReq);
                break;
            case PermissionGroupsRequest when client != null:
                await HandlePermissionGroupsRequest(client);
                break;
            case UpdateServerGroupRequest updateSGReq when client != null:
                await HandleUpdateServerGroup(client, updateSGReq);
                break;
            case CreateChannelGroupRequest createCGReq when client != null:
                await HandleCreateChannelGroup(client, createCGReq);
                break;
            case UpdateChannelGroupRequest updateCGReq when client != null:
                await HandleUpdateChannelGroup(client, updateCGReq);
                break;
            case DeleteChannelGroupRequest deleteCGReq when client != null:
                await HandleDeleteChannelGroup(client, deleteCGReq);
                break;
            case UploadGroupIconRequest uploadIconReq when client != null:
                await HandleUploadGroupIcon(client, uploadIconReq);
                break;
            case SetStatusRequest statusReq when client != null:
                await HandleSetStatus(client, statusReq);
                break;
            case AssignUserGroupRequest assignUserGroupReq when client != null:
                await HandleAssignUserGroup(client, assignUserGroupReq);
                break;
            case VoiceTcpFallbackRequest tcpFallback when client != null:
                await HandleVoiceTcpFallback(client, tcpFallback);
                break;
            case VoiceTcpPacket voicePacket when client != null:
                await HandleVoiceTcpPacket(client, voicePacket);
                break;
        }
        return client;
    }

    /// <summary>
    /// Checks run in order: nickname, server password, capacity, stored bans, then in-memory bans.
    /// Each refusal sends a failed ConnectResponse and returns null, which leaves the socket open
    /// and the connection not logged in, so the client may send another ConnectRequest.
    /// </summary>
    private async Task<ConnectedClient?> HandleConnect(ConnectRequest connect, WebSocket webSocket, IPEndPoint? remoteEndpoint)
    {
        if (string.IsNullOrWhiteSpace(connect.Nickname))
        {
            await SendMessage(webSocket, new ConnectResponse { Success = false, ErrorCode = ErrorCodes.InvalidNickname, ErrorMessage = "Nickname is required" });
            return null;
        }

        // The password check is skipped entirely when _config.Password is null or empty.
        if (!string.IsNullOrEmpty(_config.Password) && connect.Password != _config.Password)
        {
            await SendMessage(webSocket, new ConnectResponse { Success = false, ErrorCode = ErrorCodes.InvalidPassword, ErrorMessage = "Invalid server password" });
            return null;
        }

        // Reserved slots are taken off the limit for every connection, so with MaxClients 32 and
        // ReservedSlots 2 the 31st connection, arriving while 30 are connected, is refused.
        if (_clients.Count >= _config.MaxClients - _config.ReservedSlots)
        {
            await SendMessage(webSocket, new ConnectResponse { Success = false, ErrorCode = ErrorCodes.ServerFull, ErrorMessage = "Server is full" });
            return null;
        }

        var ipAddress = remoteEndpoint?.Address.ToString();
        // The stored-ban lookup uses both the client's unique id and its remote address. The
        // message names the expiry in general date format when there is one, and otherwise calls
        // the ban permanent.
        var ban = _dataService.GetActiveBan(connect.UniqueId, ipAddress);
        if (ban != null)
        {
            var reason = ban.ExpiresAt.HasValue ? $"You are banned until {ban.ExpiresAt:g}: {ban.Reason}" : $"You are permanently banned: {ban.Reason}";
            await SendMessage(webSocket, new ConnectResponse { Success = false, ErrorCode = ErrorCodes.Banned, ErrorMessage = reason });
            return null;
        }

        // Only the first in-memory match is checked, and it refuses the connection only while it
        // is permanent or its expiry is still ahead. Expired entries are also pruned by
        // UpdateLoop.
        var memoryBan = _serverInfo.Bans.FirstOrDefault(b => b.UniqueId == connect.UniqueId || (remoteEndpoint != null && b.IpAddress == remoteEndpoint.Address.ToString()));
        if (memoryBan != null && (memoryBan.IsPermanent || memoryBan.ExpiresAt > DateTime.UtcNow))
        {
            await SendMessage(webSocket, new ConnectResponse { Success = false, ErrorCode = ErrorCodes.Banned, ErrorMessage = "You are banned: " + memoryBan.Reason });
            return null;
        }

        // The stored record is keyed by the client's unique id. The live User shows the nickname
        // given in this request and starts Away when an away message is present.
        var userData = _dataService.GetOrCreateUser(connect.UniqueId, connect.Nickname);
        var user = new User
        {
            Username = connect.Nickname,
            UniqueId = connect.UniqueId,
            Status = string.IsNullOrEmpty(connect.AwayMessage) ? UserStatus.Online : UserStatus.Away,
            StatusMessage = connect.AwayMessage,
            ClientVersion = connect.ClientVersion,
            Platform = connect.Platform
        };

        // Permissions are the OR of every stored group that still exists, so groups with flags A
        // and B give A|B. Ids of deleted groups are kept in the list but add nothing.
        if (userData.ServerGroupIds.Count > 0)
        {
            user.ServerGroupIds = new List<string>(userData.ServerGroupIds);
            foreach (var groupId in userData.ServerGroupIds)
            {
                var group = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == groupId);
                if (group != null)
                    user.EffectivePermissions |= group.Permissions;
            }
        }
        else
        {
            // With no stored groups the default group is added to the live User only. userData is
            // not changed here, so the next connect picks the default group again.
            var defaultGroup = _serverInfo.ServerGroups.FirstOrDefault(g => g.IsDefault);
            if (defaultGroup != null)
            {
                user.ServerGroupIds.Add(defaultGroup.Id);
                user.EffectivePermissions = defaultGroup.Permissions;
            }
        }

        user.IsFoundingAdmin = userData.IsFoundingAdmin;

        // The token is returned in ConnectResponse. The client shows it again in the UDP init
        // packet and in the TCP fallback request to prove which user it is.
        var sessionToken = Guid.NewGuid().ToString();
        _sessionTokens[sessionToken] = user.Id;

        var client = new ConnectedClient
        {
            User = user,
            WebSocket = webSocket,
            IpAddress = remoteEndpoint?.Address.ToString() ?? "unknown",
            SessionToken = sessionToken
        };

        // The client is registered before it is placed in a channel and before its response is
        // sent, so the broadcasts that follow also reach this new client.
        _clients[user.Id] = client;
        _serverInfo.ConnectedUsers.Add(user);

        // An empty request uses the first root channel marked IsDefault, else the first root. A
        // requested id that is not found leaves defaultChannel null, and the user then starts in
        // no channel.
        var defaultChannel = string.IsNullOrEmpty(connect.DefaultChannel)
            ? _serverInfo.Channels.FirstOrDefault(c => c.IsDefault) ?? _serverInfo.Channels.FirstOrDefault()
            : _serverInfo.GetChannelById(connect.DefaultChannel);
        // A requested channel that would refuse a join (password or full) gives way to the default
        if (defaultChannel != null &&
            ((defaultChannel.IsPasswordProtected && !user.EffectivePermissions.HasPermission(Permission.BypassPassword)) ||
             (defaultChannel.IsFull && !user.EffectivePermissions.HasPermission(Permission.BypassMaxUsers))))
            defaultChannel = _serverInfo.Channels.FirstOrDefault(c => c.IsDefault) ?? _serverInfo.Channels.FirstOrDefault();

        if (defaultChannel != null)
        {
            user.CurrentChannelId = defaultChannel.Id;
            defaultChannel.Users.Add(user);
        }

        // The whole _serverInfo goes out here, channel tree and group list included, so the client
        // starts from a full picture and later updates only describe changes.
        var response = new ConnectResponse
        {
            Success = true,
            UserId = user.Id,
            SessionToken = sessionToken,
            ServerInfo = _serverInfo,
            WelcomeMessage = _serverInfo.WelcomeMessage,
            HostMessage = _serverInfo.HostMessage,
            EffectivePermissions = user.EffectivePermissions,
            AssignedGroups = _serverInfo.ServerGroups.Where(g => user.ServerGroupIds.Contains(g.Id)).ToList()
        };

        // The client gets its own response before any broadcast about itself. JoinedChannel is
        // sent without previous or new channel ids, and the receiver reads the channel from the
        // User's CurrentChannelId.
        await SendMessage(webSocket, response);
        await BroadcastUserUpdate(user, UserUpdateType.Connected);

        if (defaultChannel != null)
        {
            await BroadcastUserUpdate(user, UserUpdateType.JoinedChannel);
        }

        _logger.LogInformation("Client {Username} connected from {IP}", user.Username, client.IpAddress);
        return client;
    }

    /// <summary>
    /// Runs three checks in order: the channel exists, the password matches unless the user has
    /// BypassPassword, and there is room unless the user has BypassMaxUsers. A missing channel gets
    /// an ErrorResponse, while the other refusals get a failed JoinChannelResponse.
    /// </summary>
    private async Task HandleJoinChannel(ConnectedClient client, JoinChannelRequest request)
    {
        var channel = _serverInfo.GetChannelById(request.ChannelId);
        if (channel == null)
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.ChannelNotFound, ErrorMessage = "Channel not found", RelatedMessageId = request.MessageId });
            return;
        }

        // The request's password is compared with the stored one exactly, with case counted, and
        // only when the channel is flagged as protected.
        if (channel.IsPasswordProtected && GetChannelPassword(channel.Id) != request.Password && !client.User.EffectivePermissions.HasPermission(Permission.BypassPassword))
        {
            await SendMessage(client.WebSocket, new JoinChannelResponse { Success = false, ErrorMessage = "Invalid channel password", ChannelId = request.ChannelId });
            return;
        }

        if (channel.IsFull && !client.User.EffectivePermissions.HasPermission(Permission.BypassMaxUsers))
        {
            await SendMessage(client.WebSocket, new JoinChannelResponse { Success = false, ErrorMessage = "Channel is full", ChannelId = request.ChannelId });
            return;
        }

        // The user is removed from the old channel by id before being added, so joining the
        // channel they are already in leaves one entry, not two.
        var previousChannelId = client.User.CurrentChannelId;
        if (!string.IsNullOrEmpty(previousChannelId))
        {
            var prevChannel = _serverInfo.GetChannelById(previousChannelId);
            prevChannel?.Users.RemoveAll(u => u.Id == client.User.Id);
        }

        client.User.CurrentChannelId = channel.Id;
        channel.Users.Add(client.User);

        // UsersInChannel already includes the joining user. The broadcast that follows carries
        // both the old and the new channel id.
        await SendMessage(client.WebSocket, new JoinChannelResponse { Success = true, ChannelId = channel.Id, Channel = channel, UsersInChannel = channel.Users });
        await BroadcastUserUpdate(client.User, UserUpdateType.JoinedChannel, previousChannelId, channel.Id);
    }

    /// <summary>
    /// Nothing happens, and no reply is sent, unless the named channel is the user's current one.
    /// After leaving, CurrentChannelId is null, which also stops the user's voice from being
    /// forwarded.
    /// </summary>
    private async Task HandleLeaveChannel(ConnectedClient client, LeaveChannelRequest request)
    {
        var channel = _serverInfo.GetChannelById(request.ChannelId);
        if (channel != null && client.User.CurrentChannelId == channel.Id)
        {
            channel.Users.RemoveAll(u => u.Id == client.User.Id);
            client.User.CurrentChannelId = null;
            await BroadcastUserUpdate(client.User, UserUpdateType.LeftChannel);
        }
    }

    /// <summary>
    /// The sender fields are overwritten with the connection's own user, so a client cannot send
    /// under another name. Private messages are not stored in history.
    /// </summary>
    private async Task HandleChatMessage(ConnectedClient client, ChatMessagePacket request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.SendMessages))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to send messages" });
            return;
        }

        request.SenderId = client.User.Id;
        request.SenderName = client.User.Username;

        // A private message is delivered to the target and echoed to the sender only when the
        // target is online. Otherwise the sender gets no reply at all.
        if (request.Type == MessageType.Private && !string.IsNullOrEmpty(request.TargetUserId))
        {
            if (_clients.TryGetValue(request.TargetUserId, out var target))
            {
                await SendMessage(target.WebSocket, request);
                await SendMessage(client.WebSocket, request);
            }
        }
        else
        {
            // A channel message goes to the sender's channel, whatever channel it names
            request.ChannelId = client.User.CurrentChannelId;
            var channelId = request.ChannelId ?? "";

            // Store message in chat history
            if (!string.IsNullOrEmpty(channelId))
            {
                // Stored before broadcasting, so a history request made while the broadcast runs
                // already includes the message.
                StoreChatMessage(channelId, client.User.Id, client.User.Username, request.Content);
            }

            // Goes only to members of the sender's current channel, the sender included. A user
            // with no channel sends nothing.
            await BroadcastToChannel(client.User.CurrentChannelId, request);
        }
    }

    /// <summary>
    /// With a target, the MuteUser permission sets IsServerMuted on that user, and an unknown
    /// target is ignored silently. Without a target it sets the caller's own IsMuted. Both voice
    /// paths drop a sender's packets when either flag is set.
    /// </summary>
    private async Task HandleMute(ConnectedClient client, MuteRequest request)
    {
        if (!string.IsNullOrEmpty(request.TargetUserId))
        {
            if (!client.User.EffectivePermissions.HasPermission(Permission.MuteUser))
            {
                await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to mute users" });
                return;
            }

            if (_clients.TryGetValue(request.TargetUserId, out var target))
            {
                target.User.IsServerMuted = request.IsMuted;
                await BroadcastUserUpdate(target.User, UserUpdateType.MuteChanged);
            }
        }
        else
        {
            client.User.IsMuted = request.IsMuted;
            await BroadcastUserUpdate(client.User, UserUpdateType.MuteChanged);
        }
    }

    /// <summary>
    /// Deafening also mutes, but undeafening leaves IsMuted as it is, so a user stays muted until a
    /// separate MuteRequest. Deafened users are skipped when voice is forwarded.
    /// </summary>
    private async Task HandleDeafen(ConnectedClient client, DeafenRequest request)
    {
        client.User.IsDeafened = request.IsDeafened;
        if (request.IsDeafened) client.User.IsMuted = true;
        await BroadcastUserUpdate(client.User, UserUpdateType.DeafenChanged);
    }

    /// <summary>
    /// Moves any online user into any existing channel. Channel passwords and user limits are not
    /// checked here, only the MoveUser permission.
    /// </summary>
    private async Task HandleMoveUser(ConnectedClient client, MoveUserRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.MoveUser))
        {
            await SendMessage(client.WebSocket, new MoveUserResponse { Success = false, ErrorMessage = "You don't have permission to move users" });
            return;
        }

        if (!_clients.TryGetValue(request.UserId, out var target))
        {
            await SendMessage(client.WebSocket, new MoveUserResponse { Success = false, ErrorMessage = "User not found" });
            return;
        }

        var targetChannel = _serverInfo.GetChannelById(request.TargetChannelId);
        if (targetChannel == null)
        {
            await SendMessage(client.WebSocket, new MoveUserResponse { Success = false, ErrorMessage = "Channel not found" });
            return;
        }

        // A target with no channel looks up "", finds nothing and is simply added to the new
        // channel.
        var previousChannelId = target.User.CurrentChannelId;
        var prevChannel = _serverInfo.GetChannelById(previousChannelId ?? "");
        prevChannel?.Users.RemoveAll(u => u.Id == target.User.Id);

        target.User.CurrentChannelId = targetChannel.Id;
        targetChannel.Users.Add(target.User);

        await SendMessage(client.WebSocket, new MoveUserResponse { Success = true });
        // The broadcast names the mover as invoker, so every client can show who moved whom and
        // from where to where.
        await BroadcastUserUpdate(target.User, UserUpdateType.MovedChannel, previousChannelId, targetChannel.Id, client.User.Id, client.User.Username);
    }

    /// <summary>
    /// Needs KickUser. An unknown or offline target is ignored without a reply. The target is told
    /// first, everyone is notified, then its socket is closed.
    /// </summary>
    private async Task HandleKickUser(ConnectedClient client, KickUserRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.KickUser))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to kick users" });
            return;
        }

        if (_clients.TryGetValue(request.UserId, out var target))
        {
            // A null reason becomes "Kicked by" plus the kicker's name in the message to the
            // target, while the broadcast carries the raw reason, which may be null.
            await SendMessage(target.WebSocket, new DisconnectRequest { Reason = request.Reason ?? "Kicked by " + client.User.Username, IsKicked = true });
            await BroadcastUserUpdate(target.User, UserUpdateType.Kicked, null, null, client.User.Id, client.User.Username, request.Reason);
            try { await target.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Kicked", CancellationToken.None); }
            catch { }
        }
    }

    /// <summary>
    /// Only online users can be banned here. The ban is written to storage and to _serverInfo.Bans,
    /// so HandleConnect refuses the user through either list, and the target is then told,
    /// announced, closed and removed.
    /// </summary>
    private async Task HandleBanUser(ConnectedClient client, BanUserRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.BanUser))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to ban users" });
            return;
        }

        if (_clients.TryGetValue(request.UserId, out var target))
        {
            DateTime? expires = null;
            BanDuration? duration = null;

            // An extended request that is not permanent builds its expiry from the separate time
            // parts. Otherwise a plain Duration is used, and with neither one expires stays null,
            // meaning the ban has no end time.
            if (request is BanUserRequestExtended extReq && !extReq.IsPermanent)
            {
                duration = new BanDuration
                {
                    Years = extReq.Years,
                    Days = extReq.Days,
                    Hours = extReq.Hours,
                    Minutes = extReq.Minutes,
                    Seconds = extReq.Seconds
                };
                expires = DateTime.UtcNow + duration.ToTimeSpan();
            }
            else if (request.Duration.HasValue)
            {
                expires = DateTime.UtcNow + request.Duration.Value;
                duration = BanDuration.FromTimeSpan(request.Duration.Value);
            }

            // The IP address is recorded only when BanIp is set. Without it, connect checks match
            // this ban by unique id alone.
            var banData = new BanData
            {
                UniqueId = target.User.UniqueId,
                IpAddress = request.BanIp ? target.IpAddress : null,
                Username = target.User.Username,
                Reason = request.Reason ?? "Banned",
                BannedBy = client.User.Id,
                BannedByName = client.User.Username,
                BannedAt = DateTime.UtcNow,
                ExpiresAt = expires,
                Duration = duration
            };
            _dataService.AddBan(banData);

            // The in-memory ban reuses banData.Id, so HandleUnbanRequest can remove both copies
            // with a single id.
            var ban = new Ban
            {
                Id = banData.Id,
                UniqueId = target.User.UniqueId,
                IpAddress = request.BanIp ? target.IpAddress : null,
                Username = target.User.Username,
                Reason = request.Reason ?? "Banned",
                BannedBy = client.User.Username,
                ExpiresAt = expires
            };
            _serverInfo.Bans.Add(ban);

            await SendMessage(target.WebSocket, new DisconnectRequest { Reason = request.Reason ?? "Banned by " + client.User.Username, IsBanned = true });
            await BroadcastUserUpdate(target.User, UserUpdateType.Banned, null, null, client.User.Id, client.User.Username, request.Reason);
            try { await target.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Banned", CancellationToken.None); }
            catch { }
            await HandleClientDisconnect(target);
        }
    }

    /// <summary>
    /// One permission, CreateTemporaryChannel, gates every creation, including channels with
    /// IsPermanent set. A named parent must exist, and the new channel is attached under it or at
    /// the root.
    /// </summary>
    private async Task HandleCreateChannel(ConnectedClient client, CreateChannelRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.CreateTemporaryChannel))
        {
            await SendMessage(client.WebSocket, new CreateChannelResponse { Success = false, ErrorMessage = "You don't have permission to create channels" });
            return;
        }

        if (!string.IsNullOrEmpty(request.ParentId) && _serverInfo.GetChannelById(request.ParentId) == null)
        {
            await SendMessage(client.WebSocket, new CreateChannelResponse { Success = false, ErrorMessage = "Parent channel not found" });
            return;
        }

        var channel = new Channel
        {
            Name = request.Name,
            Description = request.Description,
            Type = request.Type,
            ParentId = request.ParentId,
            IsPasswordProtected = !string.IsNullOrEmpty(request.Password),
            MaxUsers = request.MaxUsers,
            Codec = request.Codec,
            CodecQuality = request.CodecQuality,
            IsPermanent = request.IsPermanent,
            Position = request.Position,
            IsModerated = request.IsModerated,
            NeededTalkPower = request.NeededTalkPower
        };
        // The password goes into the side map under the new channel's generated Id, and the
        // Channel object keeps only the flag.
        SetChannelPassword(channel.Id, request.Password);

        if (!string.IsNullOrEmpty(request.ParentId))
        {
            var parent = _serverInfo.GetChannelById(request.ParentId);
            parent?.SubChannels.Add(channel);
        }
        else
        {
            _serverInfo.Channels.Add(channel);
        }

        // Saved before replying, so the stored tree already has the channel when the creator and
        // other clients hear of it.
        SaveChannelsToPersistence();
        await SendMessage(client.WebSocket, new CreateChannelResponse { Success = true, Channel = channel });
        await BroadcastChannelUpdate(channel, ChannelUpdateType.Created, client.User.Id, client.User.Username);
    }

    /// <summary>
    /// The default channel is refused. A channel with users needs Force, and its users then move to
    /// the first root channel marked IsDefault, or to no channel when none exists. The whole
    /// sub-tree goes with the channel when it is removed from its parent's list.
    /// </summary>
    private async Task HandleDeleteChannel(ConnectedClient client, DeleteChannelRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.DeleteChannel))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to delete channels" });
            return;
        }

        var channel = _serverInfo.GetChannelById(request.ChannelId);
        if (channel == null) return;

        if (channel.IsDefault)
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = "cannot_delete_default", ErrorMessage = "Cannot delete the default channel" });
            return;
        }

        if (channel.Users.Any() && !request.Force)
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = "channel_not_empty", ErrorMessage = "Channel has users. Use force to delete anyway." });
            return;
        }

        var defaultChannel = _serverInfo.Channels.FirstOrDefault(c => c.IsDefault);
        // Moved users get no user-update broadcast here. Clients learn of the change only from the
        // Deleted channel notice.
        foreach (var user in channel.Users.ToList())
        {
            user.CurrentChannelId = defaultChannel?.Id;
            defaultChannel?.Users.Add(user);
        }

        // A root channel has no ParentId and leaves the root list. Any other channel is removed
        // from its parent's SubChannels.
        if (string.IsNullOrEmpty(channel.ParentId))
        {
            _serverInfo.Channels.Remove(channel);
        }
        else
        {
            var parent = _serverInfo.GetChannelById(channel.ParentId);
            parent?.SubChannels.Remove(channel);
        }

        SaveChannelsToPersistence();
        await BroadcastChannelUpdate(channel, ChannelUpdateType.Deleted, client.User.Id, client.User.Username);
    }

    /// <summary>
    /// Partial update: a null or missing field leaves that property as it is. ParentId cannot be
    /// changed here.
    /// </summary>
    private async Task HandleEditChannel(ConnectedClient client, EditChannelRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditChannel))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to edit channels" });
            return;
        }

        var channel = _serverInfo.GetChannelById(request.ChannelId);
        if (channel == null) return;

        if (request.Name != null) channel.Name = request.Name;
        if (request.Description != null) channel.Description = request.Description;
        if (request.Topic != null) channel.Topic = request.Topic;
        // When both Password and RemovePassword come in one request, the removal runs second and
        // wins, leaving the channel unprotected.
        if (request.Password != null) { SetChannelPassword(channel.Id, request.Password); channel.IsPasswordProtected = true; }
        if (request.RemovePassword == true) { SetChannelPassword(channel.Id, null); channel.IsPasswordProtected = false; }
        if (request.MaxUsers.HasValue) channel.MaxUsers = request.MaxUsers.Value;
        if (request.Codec.HasValue) channel.Codec = request.Codec.Value;
        if (request.CodecQuality.HasValue) channel.CodecQuality = request.CodecQuality.Value;
        if (request.IsModerated.HasValue) channel.IsModerated = request.IsModerated.Value;
        if (request.NeededTalkPower.HasValue) channel.NeededTalkPower = request.NeededTalkPower.Value;
        if (request.Position.HasValue) channel.Position = request.Position.Value;

        SaveChannelsToPersistence();
        await BroadcastChannelUpdate(channel, ChannelUpdateType.Modified, client.User.Id, client.User.Username);
    }

    /// <summary>
    /// Returns null for a channel without a stored password. ConvertChannelToData then writes null
    /// for it.
    /// </summary>
    private string? GetChannelPassword(string channelId)
    {
        return _channelPasswords.TryGetValue(channelId, out var password) ? password : null;
    }

    /// <summary>
    /// Null removes the entry. Any other value, even an empty one, is stored under the channel id.
    /// </summary>
    private void SetChannelPassword(string channelId, string? password)
    {
        if (password == null)
            _channelPasswords.TryRemove(channelId, out _);
        else
            _channelPasswords[channelId] = password;
    }

    /// <summary>
    /// Delivered only to an online target. An unknown target id gets no reply.
    /// </summary>
    private async Task HandlePoke(ConnectedClient client, PokeRequest request)
    {
        if (_clients.TryGetValue(request.TargetUserId, out var target))
        {
            await SendMessage(target.WebSocket, new PokeNotification { SenderId = client.User.Id, SenderName = client.User.Username, Message = request.Message });
        }
    }

    /// <summary>
    /// Adding needs AssignServerGroup and removing needs RemoveServerGroup. Unknown users or groups
    /// are ignored without a reply.
    /// </summary>
    private async Task HandleGroupAssign(ConnectedClient client, ServerGroupAssignRequest request)
    {
        var requiredPerm = request.IsAssign ? Permission.AssignServerGroup : Permission.RemoveServerGroup;
        if (!client.User.EffectivePermissions.HasPermission(requiredPerm))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to manage groups" });
            return;
        }

        if (!_clients.TryGetValue(request.UserId, out var target))
            return;

        var group = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == request.GroupId);
        if (group == null)
            return;

        if (request.IsAssign)
        {
            if (!target.User.ServerGroupIds.Contains(group.Id))
                target.User.ServerGroupIds.Add(group.Id);
        }
        else
        {
            target.User.ServerGroupIds.Remove(group.Id);
        }

        // Permissions are rebuilt from scratch so that a removal takes effect. With groups A (flag
        // 1) and B (flag 2) the user has 3, and removing B leaves 1.
        target.User.EffectivePermissions = Permission.None;
        foreach (var gid in target.User.ServerGroupIds)
        {
            var g = _serverInfo.ServerGroups.FirstOrDefault(x => x.Id == gid);
            if (g != null) target.User.EffectivePermissions |= g.Permissions;
        }

        // Only users with a stored record get the change saved. The live User has already changed
        // either way.
        var userData = _dataService.GetUser(target.User.UniqueId);
        if (userData != null)
        {
            userData.ServerGroupIds = new List<string>(target.User.ServerGroupIds);
            _dataService.UpdateUser(userData);
            _logger.LogInformation("Saved group assignment for {User}: {Groups}", target.User.Username, string.Join(", ", userData.ServerGroupIds));
        }

        await BroadcastUserUpdate(target.User, UserUpdateType.GroupChanged);
    }

    /// <summary>
    /// Sent to every connected client, not just the speaker's channel.
    /// </summary>
    private async Task HandleVoiceState(ConnectedClient client, VoiceStateUpdate state)
    {
        client.User.IsSpeaking = state.IsSpeaking;
        await BroadcastUserUpdate(client.User, UserUpdateType.Speaking);
    }

    /// <summary>
    /// The token must be this connection's own, so a connection cannot turn on relay for another
    /// user's session.
    /// </summary>
    private async Task HandleVoiceTcpFallback(ConnectedClient client, VoiceTcpFallbackRequest request)
    {
        // Verify session token
        if (request.SessionToken != client.SessionToken)
        {
            _logger.LogWarning("TCP fallback: Invalid session token from {User}", client.User.Username);
            await SendMessage(client.WebSocket, new VoiceTcpFallbackResponse { Success = false, ErrorMessage = "Invalid session token" });
            return;
        }

        // Enable TCP relay mode for this client
        client.UsingTcpRelay = true;
        // Clearing the endpoint stops UDP forwards to this client. A later UDP init sets the
        // endpoint again and turns relay off.
        client.VoiceEndpoint = null;

        _logger.LogInformation("TCP voice relay enabled for {User} (CGNAT fallback)", client.User.Username);
        await SendMessage(client.WebSocket, new VoiceTcpFallbackResponse { Success = true, UsingTcpRelay = true });
    }

    /// <summary>
    /// Relayed voice goes through the same mute, channel and talk-power checks as the UDP path
    /// before being forwarded. Packets from clients that are not in relay mode are dropped with a
    /// warning.
    /// </summary>
    private async Task HandleVoiceTcpPacket(ConnectedClient client, VoiceTcpPacket packet)
    {
        if (!client.UsingTcpRelay)
        {
            _logger.LogWarning("Received TCP voice from {User} but not in TCP relay mode", client.User.Username);
            return;
        }

        if (client.User.IsMuted || client.User.IsServerMuted)
            return;

        var channelId = client.User.CurrentChannelId;
        if (string.IsNullOrEmpty(channelId))
            return;

        var channel = _serverInfo.GetChannelById(channelId);
        if (channel == null)
            return;

        // Check if channel is moderated and user has talk power
        if (channel.IsModerated && channel.NeededTalkPower > 0 &&
            !client.User.IsTalkPowerGranted && !client.User.EffectivePermissions.HasPermission(Permission.BypassTalkPower))
        {
            return;
        }

        // Forward voice packet to all users in the same channel, always as the sending client
        var senderId = client.User.Id;
        // UserId is overwritten with the sender's id, so a relayed packet cannot claim to come
        // from another user.
        packet.UserId = senderId;
        var recipients = channel.Users.ToList(); // Copy to avoid modification during iteration

        foreach (var user in recipients)
        {
            if (user.Id == senderId)
                continue;

            if (user.IsDeafened)
                continue;

            if (!_clients.TryGetValue(user.Id, out var targetClient))
                continue;

            // Forward via TCP if the target uses the relay, otherwise via UDP
            if (targetClient.UsingTcpRelay)
            {
                // Target is also using TCP - forward via TCP
                try
                {
                    // Relay targets get the same packet object. A failure to one recipient is
                    // logged and the loop goes on to the next.
                    await SendMessage(targetClient.WebSocket, packet);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Failed to forward TCP voice to {User}: {Error}", user.Username, ex.Message);
                }
            }
            else if (targetClient.VoiceEndpoint != null)
            {
                // Target is using UDP - send via UDP
                // Convert TCP packet back to UDP format
                try
                {
                    // Guid.Parse throws if the user id is not in Guid form. The per-recipient
                    // catch then only drops this one forward.
                    var udpPacket = VoicePacket.CreateVoice(
                        Guid.Parse(packet.UserId),
                        packet.SequenceNumber,
                        packet.AudioData,
                        packet.IsSpeaking);
                    var serialized = udpPacket.Serialize();

                    await _udpClient!.SendAsync(serialized, targetClient.VoiceEndpoint, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Failed to forward voice to {User}: {Error}", user.Username, ex.Message);
                }
            }
        }

        // The logged count is channel size minus one, not the number of forwards that succeeded.
        _logger.LogDebug("Forwarded TCP voice from {User} to {Count} recipients", client.User.Username, channel.Users.Count - 1);
    }

    /// <summary>
    /// Each datagram is handled on its own task, so slow forwarding or the init acknowledgement
    /// delays do not hold up the next receive. Every packet is also logged at information level.
    /// </summary>
    private async Task ReceiveVoiceData(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Voice receive loop started on UDP port {Port}", _config.VoicePort);

        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The token-aware ReceiveAsync throws when cancelled. The catch filter then fails
                // and the loop task ends.
                var result = await _udpClient!.ReceiveAsync(cancellationToken);
                _logger.LogInformation("Received UDP packet: {Length} bytes from {Source}, type={Type}", result.Buffer.Length, result.RemoteEndPoint, result.Buffer.Length > 0 ? result.Buffer[0] : -1);
                _ = Task.Run(() => ProcessVoicePacket(result.Buffer, result.RemoteEndPoint), cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error receiving voice data");
            }
        }

        _logger.LogInformation("Voice receive loop ended");
    }

    /// <summary>
    /// The first byte selects the handling: an init packet binds an endpoint, and anything else
    /// must parse as a VoicePacket from an endpoint already bound.
    /// </summary>
    private async Task ProcessVoicePacket(byte[] data, IPEndPoint source)
    {
        if (data.Length < 1)
            return;

        // Check for voice init packet (type 0x05)
        if (data[0] == (byte)VoicePacketType.Init)
        {
            _logger.LogInformation("Received voice init packet from {Source}, {Length} bytes", source, data.Length);
            // The type byte is stripped before the init payload is parsed.
            var initPacket = VoiceInitPacket.Deserialize(data.Skip(1).ToArray());
            if (initPacket != null)
            {
                _logger.LogInformation("Voice init: UserId={UserId}", initPacket.UserId);
                // The session token, not the claimed UserId, decides whose endpoint this is. The
                // endpoint is the datagram's source as the server sees it, so replies go back
                // through any NAT along the path.
                if (_sessionTokens.TryGetValue(initPacket.SessionToken, out var userId))
                {
                    if (_clients.TryGetValue(userId, out var voiceClient))
                    {
                        voiceClient.VoiceEndpoint = source;
                        voiceClient.UsingTcpRelay = false;  // UDP is working, disable TCP relay
                        _logger.LogInformation("Voice endpoint registered for {User} at {Endpoint}", voiceClient.User.Username, source);

                        // Send ACK multiple times to handle UDP packet loss
                        var ack = new[] { (byte)VoicePacketType.InitAck };
                        // Three acknowledgements 50 ms apart, the last sent about 100 ms after the
                        // first, give the client more than one chance to get one.
                        for (int i = 0; i < 3; i++)
                        {
                            await _udpClient!.SendAsync(ack, ack.Length, source);
                            if (i < 2) await Task.Delay(50);
                        }
                        _logger.LogInformation("Sent InitAck (x3) to {Source}", source);
                    }
                    else
                    {
                        _logger.LogWarning("Voice init: User {UserId} not found in clients", userId);
                    }
                }
                else
                {
                    _logger.LogWarning("Voice init: Session token not found");
                }
            }
            else
            {
                _logger.LogWarning("Voice init: Failed to deserialize init packet ({Length} bytes)", data.Length);
            }
            return;
        }

        // Packets shorter than the voice header are dropped silently.
        if (data.Length < VoicePacket.HeaderSize)
            return;

        var packet = VoicePacket.Deserialize(data);
        if (packet == null)
        {
            _logger.LogDebug("Voice packet deserialization failed, data length: {Length}", data.Length);
            return;
        }

        var senderId = packet.UserId.ToString();

        // A packet is accepted only from the exact endpoint its user bound with an init packet, so
        // naming another user's id from a different address gets it dropped.
        if (!_clients.TryGetValue(senderId, out var sender) || !source.Equals(sender.VoiceEndpoint))
        {
            _logger.LogDebug("Voice packet from unknown sender: {SenderId}", senderId);
            return;
        }

        if (sender.User.IsMuted || sender.User.IsServerMuted)
            return;

        var channelId = sender.User.CurrentChannelId;
        if (string.IsNullOrEmpty(channelId))
        {
            _logger.LogDebug("Sender {User} has no current channel", sender.User.Username);
            return;
        }

        var channel = _serverInfo.GetChannelById(channelId);
        if (channel == null)
        {
            _logger.LogDebug("Channel {ChannelId} not found", channelId);
            return;
        }

        // Check if channel is moderated and user has talk power
        if (channel.IsModerated && channel.NeededTalkPower > 0 &&
            !sender.User.IsTalkPowerGranted && !sender.User.EffectivePermissions.HasPermission(Permission.BypassTalkPower))
        {
            return; // User doesn't have talk power in moderated channel
        }

        var forwardCount = 0;
        // Forwarding awaits sends, so the member list is copied first, and joins or leaves during
        // those awaits do not disturb the loop.
        var recipients = channel.Users.ToList(); // Copy to avoid modification during iteration

        foreach (var user in recipients)
        {
            if (user.Id == senderId)
                continue;

            if (user.IsDeafened)
                continue;

            if (!_clients.TryGetValue(user.Id, out var target))
                continue;

            // Use TCP relay if target is in TCP mode (can receive directly over WebSocket)
            if (target.UsingTcpRelay)
            {
                // Forward as TCP packet - we need to convert from VoicePacket to VoiceTcpPacket
                try
                {
                    // Converts the packet for relay clients. Missing audio becomes an empty array,
                    // and the whisper and speaking flags are carried over from the UDP header.
                    var tcpPacket = new VoiceTcpPacket
                    {
                        UserId = senderId,
                        SequenceNumber = packet.SequenceNumber,
                        AudioData = packet.AudioData ?? Array.Empty<byte>(),
                        IsSpeaking = packet.Flags.HasFlag(VoicePacketFlags.Speaking),
                        IsWhisper = packet.PacketType == VoicePacketType.Whisper
                    };
                    await SendMessage(target.WebSocket, tcpPacket);
                    forwardCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Failed to forward voice via TCP to {User}: {Error}", user.Username, ex.Message);
                }
            }
            // Otherwise use UDP if endpoint is known
            else if (target.VoiceEndpoint != null)
            {
                try
                {
                    // UDP recipients get the original datagram bytes unchanged, so nothing is
                    // re-encoded.
                    await _udpClient!.SendAsync(data, target.VoiceEndpoint, CancellationToken.None);
                    forwardCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Failed to forward voice to {User}: {Error}", user.Username, ex.Message);
                }
            }
        }

        if (forwardCount > 0)
        {
            _logger.LogDebug("Forwarded voice from {Sender} to {Count} users in {Channel}", sender.User.Username, forwardCount, channel.Name);
        }
    }

    /// <summary>
    /// The first pass comes 10 seconds after start. Cancellation makes Task.Delay throw, which ends
    /// the task. Each pass updates uptime, pings every client and prunes expired in-memory bans.
    /// </summary>
    private async Task UpdateLoop(CancellationToken cancellationToken)
    {
        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(10000, cancellationToken);

            _serverInfo.Uptime = DateTime.UtcNow - _startTime;

            var pingTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var client in _clients.Values.ToList())
            {
                try
                {
                    // The ping carries server time in ClientTime. Failures to dead sockets are
                    // ignored here and cleaned up by those clients' own receive loops.
                    await SendMessage(client.WebSocket, new PingPacket { ClientTime = pingTime });
                }
                catch { }
            }

            // Permanent bans are kept. A non-permanent ban with no ExpiresAt is also kept, because
            // a null compared with a time gives false.
            _serverInfo.Bans.RemoveAll(b => !b.IsPermanent && b.ExpiresAt < DateTime.UtcNow);
        }
    }

    /// <summary>
    /// User updates go to every connected client, not just the affected channel, so all clients
    /// keep the full user list current.
    /// </summary>
    private async Task BroadcastUserUpdate(User user, UserUpdateType updateType, string? previousChannelId = null,
        string? newChannelId = null, string? invokerId = null, string? invokerName = null, string? reason = null)
    {
        var notification = new UserUpdateNotification
        {
            User = user,
            UpdateType = updateType,
            PreviousChannelId = previousChannelId,
            NewChannelId = newChannelId,
            InvokerId = invokerId,
            InvokerName = invokerName,
            Reason = reason
        };
        await BroadcastMessage(notification);
    }

    private async Task BroadcastChannelUpdate(Channel channel, ChannelUpdateType updateType,
        string? invokerId = null, string? invokerName = null)
    {
        var notification = new ChannelUpdateNotification
        {
            Channel = channel,
            UpdateType = updateType,
            InvokerId = invokerId,
            InvokerName = invokerName
        };
        await BroadcastMessage(notification);
    }

    /// <summary>
    /// Reaches only channel members that are still connected. A failed send to one member is
    /// swallowed so the others still get the message.
    /// </summary>
    private async Task BroadcastToChannel(string? channelId, VoipMessage message)
    {
        if (string.IsNullOrEmpty(channelId)) return;

        var channel = _serverInfo.GetChannelById(channelId);
        if (channel == null) return;

        foreach (var user in channel.Users.ToList())
        {
            if (_clients.TryGetValue(user.Id, out var client))
            {
                try { await SendMessage(client.WebSocket, message); }
                catch { }
            }
        }
    }

    /// <summary>
    /// The message is serialized once and the same bytes go to every client. Sockets that are not
    /// Open are skipped, and a failure on one does not stop the rest.
    /// </summary>
    private async Task BroadcastMessage(VoipMessage message)
    {
        var json = message.Serialize();
        var bytes = Encoding.UTF8.GetBytes(json);

        foreach (var client in _clients.Values.ToList())
        {
            try
            {
                if (client.WebSocket.State == WebSocketState.Open)
                {
                    await client.WebSocket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A socket that is not Open is skipped without error. The lock is created the first time a
    /// socket is used, and Release sits in finally so a failed send does not leave later senders
    /// waiting. Sends use no timeout, so a stalled socket also holds up other callers waiting to
    /// send on it.
    /// </summary>
    private async Task SendMessage(WebSocket webSocket, VoipMessage message)
    {
        if (webSocket.State != WebSocketState.Open) return;

        var json = message.Serialize();
        var bytes = Encoding.UTF8.GetBytes(json);
        var sendLock = _sendLocks.GetValue(webSocket, _ => new SemaphoreSlim(1, 1));
        await sendLock.WaitAsync();
        try { await webSocket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }

    /// <summary>
    /// Each key grants the full server admin permission when redeemed. CreatedAt is stored but
    /// nothing here expires a key by age.
    /// </summary>
    public string GeneratePermissionKey()
    {
        var key = GenerateRandomKey();
        var keyInfo = new PermissionKeyInfo
        {
            Key = key,
            CreatedAt = DateTime.UtcNow,
            Permissions = Permission.ServerAdmin_Full
        };
        _permissionKeys[key] = keyInfo;
        _logger.LogInformation("Permission key generated: {Key}", key);
        return key;
    }

    /// <summary>
    /// Draws from a cryptographic random source. Sixteen picks from the 32-symbol alphabet give
    /// 32^16 = 2^80 combinations, shaped as four groups of four joined by dashes.
    /// </summary>
    private static string GenerateRandomKey()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var key = new char[16];
        for (int i = 0; i < 16; i++)
        {
            key[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }
        return $"{new string(key, 0, 4)}-{new string(key, 4, 4)}-{new string(key, 8, 4)}-{new string(key, 12, 4)}";
    }

    /// <summary>
    /// Returns a copy of the keys, so later changes do not affect the caller's list.
    /// </summary>
    public List<string> GetActivePermissionKeys() => _permissionKeys.Keys.ToList();

    /// <summary>
    /// True only if the key existed. A revoked key can no longer be redeemed.
    /// </summary>
    public bool RevokePermissionKey(string key) => _permissionKeys.TryRemove(key, out _);

    /// <summary>
    /// A snapshot of id, name and address. The address is "unknown" when the remote endpoint was
    /// missing.
    /// </summary>
    public List<ClientInfo> GetConnectedClients()
    {
        return _clients.Values.Select(c => new ClientInfo
        {
            Id = c.User.Id,
            Username = c.User.Username,
            IpAddress = c.IpAddress
        }).ToList();
    }

    /// <summary>
    /// Nicknames are not unique, so with several matches only the first one found, compared
    /// case-insensitively, is kicked. The user is told through an ErrorResponse coded "kicked", and
    /// cleanup runs directly, not waiting for the receive loop.
    /// </summary>
    public async Task<bool> KickUserByName(string username, string reason)
    {
        var client = _clients.Values.FirstOrDefault(c => c.User.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (client == null) return false;

        await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = "kicked", ErrorMessage = "You have been kicked: " + reason });
        try { await client.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None); }
        catch { }
        await HandleClientDisconnect(client);
        _logger.LogInformation("User {Username} kicked by server admin: {Reason}", username, reason);
        return true;
    }

    /// <summary>
    /// Goes to every connected client. It has no channel id and is not stored in any channel's
    /// history.
    /// </summary>
    public async Task BroadcastServerMessage(string message)
    {
        var chatMsg = new ChatMessagePacket
        {
            SenderId = "server",
            SenderName = "Server",
            Content = message,
            IsSystem = true
        };
        await BroadcastMessage(chatMsg);
    }

    /// <summary>
    /// MaxClients here comes from _config, while the HTTP status object reports
    /// _serverInfo.MaxClients.
    /// </summary>
    public ServerStatus GetServerStatus()
    {
        return new ServerStatus
        {
            Name = _serverInfo.Name,
            ClientCount = _clients.Count,
            MaxClients = _config.MaxClients,
            Uptime = (DateTime.UtcNow - _startTime).ToString(@"d\.hh\:mm\:ss"),
            ActiveKeys = _permissionKeys.Count
        };
    }

    /// <summary>
    /// TryRemove both checks and uses up the key, so when two clients race with one key only one
    /// succeeds. A missing admin group is added to the live list from the data service's
    /// definition.
    /// </summary>
    private async Task HandleTokenUse(ConnectedClient client, TokenUseRequest request)
    {
        if (!_permissionKeys.TryRemove(request.Token, out var keyInfo))
        {
            await SendMessage(client.WebSocket, new TokenUseResponse { Success = false, ErrorMessage = "Invalid or expired permission key" });
            return;
        }

        var adminGroupData = _dataService.GetServerAdminGroup();
        var adminGroup = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == adminGroupData.Id);
        if (adminGroup == null)
        {
            adminGroup = new ServerGroup
            {
                Id = adminGroupData.Id,
                Name = adminGroupData.Name,
                Permissions = (Permission)adminGroupData.Permissions,
                Color = adminGroupData.Color,
                SortId = adminGroupData.SortId,
                IsDefault = adminGroupData.IsDefault,
                IconData = _dataService.GetGroupIcon(adminGroupData.IconFileName)
            };
            _serverInfo.ServerGroups.Add(adminGroup);
        }

        if (!client.User.ServerGroupIds.Contains(adminGroup.Id))
        {
            client.User.ServerGroupIds.Add(adminGroup.Id);
        }

        // Rebuilt from all current groups so the admin flags are merged with whatever the user
        // already had.
        client.User.EffectivePermissions = Permission.None;
        foreach (var gid in client.User.ServerGroupIds)
        {
            var g = _serverInfo.ServerGroups.FirstOrDefault(x => x.Id == gid);
            if (g != null) client.User.EffectivePermissions |= g.Permissions;
        }

        var userData = _dataService.GetUser(client.User.UniqueId);
        if (userData != null)
        {
            if (!userData.ServerGroupIds.Contains(adminGroup.Id))
            {
                userData.ServerGroupIds.Add(adminGroup.Id);
            }
            // The first user to redeem a key while no stored user is flagged becomes founding
            // admin. HandleAssignUserGroup then refuses to remove Server Admin from that user.
            if (!_dataService.Data.Users.Any(u => u.IsFoundingAdmin))
            {
                userData.IsFoundingAdmin = true;
                client.User.IsFoundingAdmin = true;
                _logger.LogInformation("User {Username} is the founding server admin", client.User.Username);
            }
            _dataService.UpdateUser(userData);
            _logger.LogInformation("User {Username} redeemed permission key, added to Server Admin group (persisted)", client.User.Username);
        }

        await SendMessage(client.WebSocket, new TokenUseResponse 
        { 
            Success = true, 
            NewPermissions = client.User.EffectivePermissions,
            AssignedGroups = _serverInfo.ServerGroups.Where(g => client.User.ServerGroupIds.Contains(g.Id)).ToList()
        });
        await BroadcastUserUpdate(client.User, UserUpdateType.GroupChanged);
    }

    /// <summary>
    /// Viewing settings needs ViewServerLog. The reply includes RequirePassword but not the server
    /// password itself.
    /// </summary>
    private async Task HandleServerSettingsRequest(ConnectedClient client)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.ViewServerLog))
        {
            await SendMessage(client.WebSocket, new ServerSettingsResponse { Success = false, ErrorMessage = "You don't have permission to view server settings" });
            return;
        }

        var settings = _dataService.Data.ServerSettings;
        await SendMessage(client.WebSocket, new ServerSettingsResponse
        {
            Success = true,
            Settings = new ServerSettingsInfo
            {
                Name = settings.Name,
                Description = settings.Description,
                WelcomeMessage = settings.WelcomeMessage,
                HostMessage = settings.HostMessage,
                MaxClients = settings.MaxClients,
                Port = settings.Port,
                VoicePort = settings.VoicePort,
                DefaultCodec = settings.DefaultCodec,
                DefaultCodecQuality = settings.DefaultCodecQuality,
                RequirePassword = settings.RequirePassword,
                IconUrl = settings.IconUrl
            }
        });
    }

    /// <summary>
    /// Partial update written straight into the stored settings object and then saved. Only name,
    /// description, messages and MaxClients are copied into _serverInfo, and the FullUpdate state
    /// broadcast then goes to everyone.
    /// </summary>
    private async Task HandleUpdateServerSettings(ConnectedClient client, UpdateServerSettingsRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditServer))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to edit server settings" });
            return;
        }

        var settings = _dataService.Data.ServerSettings;
        if (request.Name != null) settings.Name = request.Name;
        if (request.Description != null) settings.Description = request.Description;
        if (request.WelcomeMessage != null) settings.WelcomeMessage = request.WelcomeMessage;
        if (request.HostMessage != null) settings.HostMessage = request.HostMessage;
        if (request.MaxClients.HasValue) settings.MaxClients = request.MaxClients.Value;
        if (request.DefaultCodec != null) settings.DefaultCodec = request.DefaultCodec;
        if (request.DefaultCodecQuality.HasValue) settings.DefaultCodecQuality = request.DefaultCodecQuality.Value;
        if (request.RequirePassword.HasValue) settings.RequirePassword = request.RequirePassword.Value;
        if (request.ServerPassword != null) settings.ServerPassword = request.ServerPassword;
        if (request.IconUrl != null) settings.IconUrl = request.IconUrl;

        _dataService.UpdateServerSettings(settings);

        _serverInfo.Name = settings.Name;
        _serverInfo.Description = settings.Description;
        _serverInfo.WelcomeMessage = settings.WelcomeMessage;
        _serverInfo.HostMessage = settings.HostMessage;
        _serverInfo.MaxClients = settings.MaxClients;

        _logger.LogInformation("Server settings updated by {User}", client.User.Username);
        await BroadcastMessage(new ServerStateUpdate { Server = _serverInfo, FullUpdate = true });
    }

    /// <summary>
    /// A caller without ViewBanList gets an empty BanListResponse, not an error. The list comes
    /// from storage, not from _serverInfo.Bans.
    /// </summary>
    private async Task HandleBanListRequest(ConnectedClient client)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.ViewBanList))
        {
            await SendMessage(client.WebSocket, new BanListResponse());
            return;
        }

        var bans = _dataService.GetAllBans();
        await SendMessage(client.WebSocket, new BanListResponse
        {
            Bans = bans.Select(b => new BanInfo
            {
                Id = b.Id,
                UniqueId = b.UniqueId,
                IpAddress = b.IpAddress,
                Username = b.Username,
                Reason = b.Reason,
                BannedBy = b.BannedBy,
                BannedByName = b.BannedByName,
                BannedAt = b.BannedAt,
                ExpiresAt = b.ExpiresAt
            }).ToList()
        });
    }

    /// <summary>
    /// Removes the stored ban first. Only when that worked is the in-memory copy with the same id
    /// removed.
    /// </summary>
    private async Task HandleUnbanRequest(ConnectedClient client, UnbanRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.ManageBans))
        {
            await SendMessage(client.WebSocket, new UnbanResponse { Success = false, ErrorMessage = "You don't have permission to unban users" });
            return;
        }

        var success = _dataService.RemoveBan(request.BanId);
        await SendMessage(client.WebSocket, new UnbanResponse { Success = success, ErrorMessage = success ? null : "Ban not found" });

        if (success)
        {
            _serverInfo.Bans.RemoveAll(b => b.Id == request.BanId);
            _logger.LogInformation("Ban {BanId} removed by {User}", request.BanId, client.User.Username);
        }
    }

    /// <summary>
    /// The group gets a new Guid id and no icon. Setting IsDefault clears the flag on every stored
    /// and live group first, so at most one group is the default. Only the creator is told.
    /// </summary>
    private async Task HandleCreateServerGroup(ConnectedClient client, CreateServerGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.CreateServerGroup))
        {
            await SendMessage(client.WebSocket, new CreateServerGroupResponse { Success = false, ErrorMessage = "You don't have permission to create server groups" });
            return;
        }

        var groupData = new ServerGroupData
        {
            Id = Guid.NewGuid().ToString(),
            Name = request.Name,
            Permissions = request.Permissions,
            Color = request.Color,
            SortId = request.SortId,
            IsDefault = request.IsDefault
        };
        // The default is cleared before the new group is added, so the new group keeps its flag.
        if (request.IsDefault)
        {
            foreach (var g in _dataService.PermissionGroups.ServerGroups) g.IsDefault = false;
            foreach (var g in _serverInfo.ServerGroups) g.IsDefault = false;
        }
        _dataService.AddServerGroup(groupData);

        var group = new ServerGroup
        {
            Id = groupData.Id,
            Name = groupData.Name,
            Permissions = (Permission)request.Permissions,
            Color = groupData.Color,
            SortId = groupData.SortId,
            IsDefault = groupData.IsDefault
        };
        _serverInfo.ServerGroups.Add(group);

        await SendMessage(client.WebSocket, new CreateServerGroupResponse { Success = true, Group = group });
        _logger.LogInformation("Server group '{Name}' created by {User}", request.Name, client.User.Username);
    }

    /// <summary>
    /// No success reply or broadcast is sent. Connected members keep their old EffectivePermissions
    /// until their groups are recalculated by an assign or a reconnect.
    /// </summary>
    private async Task HandleEditServerGroup(ConnectedClient client, EditServerGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditServerGroup))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to edit server groups" });
            return;
        }

        var groupData = _dataService.GetServerGroup(request.GroupId);
        if (groupData == null)
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = "group_not_found", ErrorMessage = "Server group not found" });
            return;
        }

        if (request.Name != null) groupData.Name = request.Name;
        // Stored as a plain number, so the Permission flags cast back without loss in
        // InitializeServerGroups.
        if (request.Permissions.HasValue) groupData.Permissions = (ulong)request.Permissions.Value;
        if (request.Color != null) groupData.Color = request.Color;
        if (request.SortId.HasValue) groupData.SortId = request.SortId.Value;
        // True clears every other default before this group is set. False just unsets this group
        // and leaves the server with no default group.
        if (request.IsDefault == true)
        {
            foreach (var g in _dataService.PermissionGroups.ServerGroups) g.IsDefault = false;
            foreach (var g in _serverInfo.ServerGroups) g.IsDefault = false;
        }
        if (request.IsDefault.HasValue) groupData.IsDefault = request.IsDefault.Value;

        _dataService.UpdateServerGroup(groupData);

        var group = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == request.GroupId);
        if (group != null)
        {
            group.Name = groupData.Name;
            group.Permissions = (Permission)groupData.Permissions;
            group.Color = groupData.Color;
            group.SortId = groupData.SortId;
            group.IsDefault = groupData.IsDefault;
        }

        _logger.LogInformation("Server group '{Name}' edited by {User}", groupData.Name, client.User.Username);
    }

    /// <summary>
    /// Only the live group list is updated. Users keep the id in their ServerGroupIds, and
    /// permission rebuilds skip ids that no longer exist.
    /// </summary>
    private async Task HandleDeleteServerGroup(ConnectedClient client, DeleteServerGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.DeleteServerGroup))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to delete server groups" });
            return;
        }

        var deleted = _dataService.DeleteServerGroup(request.GroupId);
        if (deleted)
        {
            _serverInfo.ServerGroups.RemoveAll(g => g.Id == request.GroupId);
            _logger.LogInformation("Server group deleted by {User}", client.User.Username);
        }
    }

    /// <summary>
    /// Sends the live list, icon data included, with no permission check.
    /// </summary>
    private async Task HandleServerGroupListRequest(ConnectedClient client)
    {
        await SendMessage(client.WebSocket, new ServerGroupListResponse { Groups = _serverInfo.ServerGroups });
    }

    /// <summary>
    /// History of a password-protected channel needs the caller to be in it or to hold
    /// BypassPassword. An unknown channel id passes the check and gets whatever history is stored
    /// under that id.
    /// </summary>
    private async Task HandleChatHistoryRequest(ConnectedClient client, ChatHistoryRequest request)
    {
        var channel = _serverInfo.GetChannelById(request.ChannelId);
        if (channel != null && channel.IsPasswordProtected && client.User.CurrentChannelId != channel.Id &&
            !client.User.EffectivePermissions.HasPermission(Permission.BypassPassword))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "Join the channel to read its history", RelatedMessageId = request.MessageId });
            return;
        }

        if (!_chatHistory.TryGetValue(request.ChannelId, out var allMessages))
        {
            allMessages = new List<ChatMessageData>();
        }

        // Filter and paginate
        var query = allMessages.AsEnumerable();
        if (request.Before.HasValue)
        {
            query = query.Where(m => m.Timestamp < request.Before.Value);
        }

        var limit = request.Limit ?? 100;
        // Takes the newest messages, then puts them back oldest first. With 250 stored and Limit
        // 100 the reply holds messages 151 to 250. Sending Before with message 151's timestamp
        // next returns 51 to 150, since Before excludes its own timestamp.
        var messages = query.OrderByDescending(m => m.Timestamp)
            .Take(limit)
            .OrderBy(m => m.Timestamp) // Return in chronological order
            .Select(m => new ChatHistoryMessage
            {
                Id = m.Id,
                SenderId = m.SenderId,
                SenderName = m.SenderName,
                Content = m.Content,
                Timestamp = m.Timestamp,
                IsSystem = m.IsSystem
            })
            .ToList();

        await SendMessage(client.WebSocket, new ChatHistoryResponse
        {
            ChannelId = request.ChannelId,
            Messages = messages
        });
    }

    /// <summary>
    /// Talk power is a flag on the user, not on a channel, so it applies in every moderated
    /// channel. It lasts until revoked or until the user reconnects, because each connect builds a
    /// new User.
    /// </summary>
    private async Task HandleGrantTalkPower(ConnectedClient client, GrantTalkPowerRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.GrantTalk))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to grant talk power" });
            return;
        }

        if (!_clients.TryGetValue(request.UserId, out var target))
            return;

        target.User.IsTalkPowerGranted = true;
        await BroadcastUserUpdate(target.User, UserUpdateType.TalkPowerChanged);
        _logger.LogInformation("{Admin} granted talk power to {User}", client.User.Username, target.User.Username);
    }

    /// <summary>
    /// Unknown or offline users are ignored without a reply. Everyone is told about the change.
    /// </summary>
    private async Task HandleRevokeTalkPower(ConnectedClient client, RevokeTalkPowerRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.RevokeTalk))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to revoke talk power" });
            return;
        }

        if (!_clients.TryGetValue(request.UserId, out var target))
            return;

        target.User.IsTalkPowerGranted = false;
        await BroadcastUserUpdate(target.User, UserUpdateType.TalkPowerChanged);
        _logger.LogInformation("{Admin} revoked talk power from {User}", client.User.Username, target.User.Username);
    }

    /// <summary>
    /// Server groups come from the live list, and channel groups are read from storage and given
    /// their icons here.
    /// </summary>
    private async Task HandlePermissionGroupsRequest(ConnectedClient client)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.ViewPermissions))
        {
            await SendMessage(client.WebSocket, new PermissionGroupsResponse { Success = false, ErrorMessage = "You don't have permission to view permission groups" });
            return;
        }

        var channelGroups = _dataService.GetAllChannelGroups().Select(g => new ChannelGroup
        {
            Id = g.Id,
            Name = g.Name,
            Description = g.Description,
            Permissions = (Permission)g.Permissions,
            ChannelId = g.ChannelId,
            SortId = g.SortId,
            IconData = _dataService.GetGroupIcon(g.IconFileName)
        }).ToList();

        await SendMessage(client.WebSocket, new PermissionGroupsResponse
        {
            Success = true,
            ServerGroups = _serverInfo.ServerGroups,
            ChannelGroups = channelGroups
        });
    }

    /// <summary>
    /// Unlike HandleEditServerGroup, this handler also updates Description, replies with the group,
    /// and broadcasts the new server state. Members' EffectivePermissions are not rebuilt here
    /// either.
    /// </summary>
    private async Task HandleUpdateServerGroup(ConnectedClient client, UpdateServerGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditServerGroup))
        {
            await SendMessage(client.WebSocket, new UpdateServerGroupResponse { Success = false, ErrorMessage = "You don't have permission to edit server groups" });
            return;
        }

        var groupData = _dataService.GetServerGroup(request.GroupId);
        if (groupData == null)
        {
            await SendMessage(client.WebSocket, new UpdateServerGroupResponse { Success = false, ErrorMessage = "Server group not found" });
            return;
        }

        if (request.Name != null) groupData.Name = request.Name;
        if (request.Description != null) groupData.Description = request.Description;
        if (request.Color != null) groupData.Color = request.Color;
        if (request.Permissions.HasValue) groupData.Permissions = request.Permissions.Value;
        if (request.SortId.HasValue) groupData.SortId = request.SortId.Value;
        // Clearing the other defaults before setting this group leaves at most one default, as in
        // group creation.
        if (request.IsDefault.HasValue)
        {
            if (request.IsDefault.Value)
            {
                foreach (var g in _dataService.PermissionGroups.ServerGroups) g.IsDefault = false;
                foreach (var g in _serverInfo.ServerGroups) g.IsDefault = false;
            }
            groupData.IsDefault = request.IsDefault.Value;
        }

        _dataService.UpdateServerGroup(groupData);

        var group = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == request.GroupId);
        if (group != null)
        {
            group.Name = groupData.Name;
            group.Description = groupData.Description;
            group.Color = groupData.Color;
            group.Permissions = (Permission)groupData.Permissions;
            group.SortId = groupData.SortId;
            group.IsDefault = groupData.IsDefault;
        }
        await SendMessage(client.WebSocket, new UpdateServerGroupResponse { Success = true, Group = group });
        await BroadcastServerState();
    }

    /// <summary>
    /// Channel groups exist only in the data service. The reply is the full list without icon data,
    /// sent to the creator only.
    /// </summary>
    private async Task HandleCreateChannelGroup(ConnectedClient client, CreateChannelGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.CreateChannelGroup))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to create channel groups" });
            return;
        }

        var groupData = new ChannelGroupData
        {
            Name = request.Name,
            Description = request.Description,
            Permissions = request.Permissions,
            ChannelId = request.ChannelId
        };
        _dataService.AddChannelGroup(groupData);

        await SendMessage(client.WebSocket, new ChannelGroupListResponse
        {
            Groups = _dataService.GetAllChannelGroups().Select(g => new ChannelGroup
            {
                Id = g.Id,
                Name = g.Name,
                Description = g.Description,
                Permissions = (Permission)g.Permissions,
                ChannelId = g.ChannelId,
                SortId = g.SortId
            }).ToList()
        });
    }

    /// <summary>
    /// An unknown group id is ignored without a reply. A successful edit answers with the full
    /// list, as creation does.
    /// </summary>
    private async Task HandleUpdateChannelGroup(ConnectedClient client, UpdateChannelGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditChannelGroup))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to edit channel groups" });
            return;
        }

        var groupData = _dataService.GetChannelGroup(request.GroupId);
        if (groupData == null) return;

        if (request.Name != null) groupData.Name = request.Name;
        if (request.Description != null) groupData.Description = request.Description;
        if (request.Permissions.HasValue) groupData.Permissions = request.Permissions.Value;
        if (request.ChannelId != null) groupData.ChannelId = request.ChannelId;
        if (request.SortId.HasValue) groupData.SortId = request.SortId.Value;

        _dataService.UpdateChannelGroup(groupData);

        await SendMessage(client.WebSocket, new ChannelGroupListResponse
        {
            Groups = _dataService.GetAllChannelGroups().Select(g => new ChannelGroup
            {
                Id = g.Id,
                Name = g.Name,
                Description = g.Description,
                Permissions = (Permission)g.Permissions,
                ChannelId = g.ChannelId,
                SortId = g.SortId
            }).ToList()
        });
    }

    /// <summary>
    /// Deleting an unknown id still returns the full list, so the caller cannot tell whether
    /// anything was removed.
    /// </summary>
    private async Task HandleDeleteChannelGroup(ConnectedClient client, DeleteChannelGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.DeleteChannelGroup))
        {
            await SendMessage(client.WebSocket, new ErrorResponse { ErrorCode = ErrorCodes.PermissionDenied, ErrorMessage = "You don't have permission to delete channel groups" });
            return;
        }

        _dataService.DeleteChannelGroup(request.GroupId);

        await SendMessage(client.WebSocket, new ChannelGroupListResponse
        {
            Groups = _dataService.GetAllChannelGroups().Select(g => new ChannelGroup
            {
                Id = g.Id,
                Name = g.Name,
                Description = g.Description,
                Permissions = (Permission)g.Permissions,
                ChannelId = g.ChannelId,
                SortId = g.SortId
            }).ToList()
        });
    }

    /// <summary>
    /// Icons for both server and channel groups need EditServerGroup. Size must be 1 to 1,048,576
    /// bytes, and the extension is checked case-insensitively against the image list.
    /// </summary>
    private async Task HandleUploadGroupIcon(ConnectedClient client, UploadGroupIconRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditServerGroup))
        {
            await SendMessage(client.WebSocket, new UploadGroupIconResponse { Success = false, ErrorMessage = "You don't have permission to upload group icons" });
            return;
        }

        if (request.IconData.Length == 0 || request.IconData.Length > 1024 * 1024)
        {
            await SendMessage(client.WebSocket, new UploadGroupIconResponse { Success = false, ErrorMessage = "Icon must be between 1 byte and 1MB" });
            return;
        }

        var allowedExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
        if (!allowedExtensions.Contains(request.Extension.ToLower()))
        {
            await SendMessage(client.WebSocket, new UploadGroupIconResponse { Success = false, ErrorMessage = "Invalid icon format. Allowed: PNG, JPG, GIF, WEBP" });
            return;
        }

        // The data service returns the stored file name, or null when saving failed.
        var iconFileName = _dataService.SaveGroupIcon(request.GroupId, request.IconData, request.Extension);
        if (iconFileName == null)
        {
            await SendMessage(client.WebSocket, new UploadGroupIconResponse { Success = false, ErrorMessage = "Failed to save icon" });
            return;
        }

        // The icon file is saved before the group is looked up, so an unknown group id still
        // leaves the file stored while the reply reports success.
        if (request.IsChannelGroup)
        {
            var group = _dataService.GetChannelGroup(request.GroupId);
            if (group != null)
            {
                group.IconFileName = iconFileName;
                _dataService.UpdateChannelGroup(group);
            }
        }
        else
        {
            var group = _dataService.GetServerGroup(request.GroupId);
            if (group != null)
            {
                group.IconFileName = iconFileName;
                _dataService.UpdateServerGroup(group);
                var serverGroup = _serverInfo.ServerGroups.FirstOrDefault(g => g.Id == request.GroupId);
                if (serverGroup != null)
                {
                    // Live server groups take the uploaded bytes at once, so the state broadcast
                    // that follows shows the new icon.
                    serverGroup.IconData = request.IconData;
                }
            }
        }

        await SendMessage(client.WebSocket, new UploadGroupIconResponse { Success = true, IconFileName = iconFileName });
        await BroadcastServerState();
    }

    /// <summary>
    /// Any status and message are accepted without checks and broadcast to all clients.
    /// </summary>
    private async Task HandleSetStatus(ConnectedClient client, SetStatusRequest request)
    {
        client.User.Status = request.Status;
        client.User.StatusMessage = request.StatusMessage;
        _logger.LogInformation("User {Username} changed status to {Status}", client.User.Username, request.Status);
        await BroadcastUserUpdate(client.User, UserUpdateType.StatusChanged);
    }

    /// <summary>
    /// Works only on online users with a stored record. The stored lists and the live User are
    /// changed together, and permissions are then rebuilt from server groups and saved.
    /// </summary>
    private async Task HandleAssignUserGroup(ConnectedClient client, AssignUserGroupRequest request)
    {
        if (!client.User.EffectivePermissions.HasPermission(Permission.EditServerGroup))
        {
            await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "You don't have permission to manage user groups" });
            return;
        }

        if (!_clients.TryGetValue(request.TargetUserId, out var targetClient))
        {
            await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "User not found or not online" });
            return;
        }

        var userData = _dataService.GetUser(targetClient.User.UniqueId);
        if (userData == null)
        {
            await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "User data not found" });
            return;
        }

        if (request.IsServerGroup)
        {
            var serverGroup = _dataService.GetServerGroup(request.GroupId);
            if (serverGroup == null)
            {
                await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "Server group not found" });
                return;
            }

            // The founding admin cannot lose the Server Admin group through this path, though any
            // other group can still be removed.
            if (!request.IsAssign && request.GroupId == ServerDataService.ServerAdminGroupId && userData.IsFoundingAdmin)
            {
                await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "Cannot remove Server Admin from the founding administrator" });
                return;
            }

            if (request.IsAssign)
            {
                if (!userData.ServerGroupIds.Contains(request.GroupId))
                {
                    userData.ServerGroupIds.Add(request.GroupId);
                }
                if (!targetClient.User.ServerGroupIds.Contains(request.GroupId))
                {
                    targetClient.User.ServerGroupIds.Add(request.GroupId);
                }
                _logger.LogInformation("{Admin} added {User} to server group '{Group}'", client.User.Username, targetClient.User.Username, serverGroup.Name);
            }
            else
            {
                userData.ServerGroupIds.Remove(request.GroupId);
                targetClient.User.ServerGroupIds.Remove(request.GroupId);
                _logger.LogInformation("{Admin} removed {User} from server group '{Group}'", client.User.Username, targetClient.User.Username, serverGroup.Name);
            }
        }
        else
        {
            var channelGroup = _dataService.GetChannelGroup(request.GroupId);
            if (channelGroup == null)
            {
                await SendMessage(client.WebSocket, new AssignUserGroupResponse { Success = false, ErrorMessage = "Channel group not found" });
                return;
            }

            // Stored channel-group links are grouped by channel id, or "global" when none is
            // given, while the live User keeps one flat list. Removing a group for one channel
            // therefore drops it from the live list completely.
            var key = request.ChannelId ?? "global";
            if (request.IsAssign)
            {
                if (!userData.ChannelGroupIds.ContainsKey(key))
                {
                    userData.ChannelGroupIds[key] = new List<string>();
                }
                if (!userData.ChannelGroupIds[key].Contains(request.GroupId))
                {
                    userData.ChannelGroupIds[key].Add(request.GroupId);
                }
                if (!targetClient.User.ChannelGroupIds.Contains(request.GroupId))
                {
                    targetClient.User.ChannelGroupIds.Add(request.GroupId);
                }
                _logger.LogInformation("{Admin} added {User} to channel group '{Group}'", client.User.Username, targetClient.User.Username, channelGroup.Name);
            }
            else
            {
                if (userData.ChannelGroupIds.ContainsKey(key))
                {
                    userData.ChannelGroupIds[key].Remove(request.GroupId);
                }
                targetClient.User.ChannelGroupIds.Remove(request.GroupId);
                _logger.LogInformation("{Admin} removed {User} from channel group '{Group}'", client.User.Username, targetClient.User.Username, channelGroup.Name);
            }
        }

        // Only server groups add permissions here. Channel-group changes alter membership but not
        // EffectivePermissions.
        targetClient.User.EffectivePermissions = Permission.None;
        foreach (var gid in targetClient.User.ServerGroupIds)
        {
            var g = _serverInfo.ServerGroups.FirstOrDefault(x => x.Id == gid);
            if (g != null) targetClient.User.EffectivePermissions |= g.Permissions;
        }

        _dataService.UpdateUser(userData);
        await SendMessage(client.WebSocket, new AssignUserGroupResponse
        {
            Success = true,
            UpdatedServerGroupIds = targetClient.User.ServerGroupIds,
            UpdatedChannelGroupIds = targetClient.User.ChannelGroupIds
        });
        await BroadcastUserUpdate(targetClient.User, UserUpdateType.GroupChanged);
    }

    /// <summary>
    /// Sends the whole _serverInfo to every client without the FullUpdate flag.
    /// </summary>
    private async Task BroadcastServerState()
    {
        var serverMessage = new ServerStateUpdate { Server = _serverInfo };
        await BroadcastMessage(serverMessage);
    }

    /// <summary>
    /// Adds a message to the channel's list, creating the list on first use. The oldest messages
    /// are dropped past 1000, and all channels are saved whenever the count is a multiple of 10.
    /// </summary>
    private void StoreChatMessage(string channelId, string senderId, string senderName, string content, bool isSystem = false)
    {
        var message = new ChatMessageData
        {
            ChannelId = channelId,
            SenderId = senderId,
            SenderName = senderName,
            Content = content,
            Timestamp = DateTime.UtcNow,
            IsSystem = isSystem
        };

        if (!_chatHistory.TryGetValue(channelId, out var messages))
        {
            messages = new List<ChatMessageData>();
            _chatHistory[channelId] = messages;
        }

        messages.Add(message);

        // Keep only last 1000 messages per channel
        if (messages.Count > 1000)
        {
            // Oldest messages sit at the front, so removing from index 0 keeps the newest 1000. At
            // 1001 messages exactly one is dropped.
            messages.RemoveRange(0, messages.Count - 1000);
        }

        // Save periodically (every 10 messages per channel)
        if (messages.Count % 10 == 0)
        {
            // Saves at 10, 20 and so on. Once a channel holds 1000 messages its count stays at
            // 1000, so every new message there triggers a save of all channels.
            SaveChatHistory();
        }
    }
}
