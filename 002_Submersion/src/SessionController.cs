/*
 * Runs the co-op network lifecycle: hosting or joining by direct address or through an online
 * relay session, approving players into spawn slots, tearing down on leave or failure, and drawing
 * the fallback menu and in-game HUD with IMGUI. Awake wires the NetworkManager callbacks. The two
 * start methods share one pattern: refuse while Busy, listening or leaving, then configure the
 * transport, start, and wait in WaitForConnection. Failures set Status for the player and
 * LastError for technical detail. The slots dictionary is filled by Approve and emptied by
 * Disconnected and CleanupSession, and menu state drives cursor locking every frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Submersion {
public sealed class SessionController : MonoBehaviour {
    /// <summary>
    /// Network must be assigned in the scene before Awake, which subscribes to it without a null
    /// check; MenuOpen starts true so the menu shows at launch.
    /// </summary>
    public NetworkManager Network; public bool MenuOpen { get; private set; } = true;
    public string Status { get; private set; } = "Prêt pour une expédition.";
    public string JoinCode { get; private set; } = string.Empty;
    public string LastError { get; private set; } = string.Empty;
    public static SessionController Instance { get; private set; }
    public bool Busy { get; private set; }
    public bool Active => Network != null && Network.IsConnectedClient;
    /// <summary>
    /// Null until the local client has a spawned player object carrying a NetworkPlayer.
    /// </summary>
    public NetworkPlayer LocalPlayer => Network != null && Network.LocalClient?.PlayerObject ? Network.LocalClient.PlayerObject.GetComponent<NetworkPlayer>() : null;

    /// <summary>
    /// With the 1000 ms ConnectTimeoutMS set in Transport, 60 attempts would allow about a minute
    /// of retries, but WaitForConnection gives up after 15 seconds.
    /// </summary>
    const int DefaultAttempts = 60;
    /// <summary>
    /// Client network id to spawn slot index; Approve counts it for capacity and picks the lowest
    /// free slot from its values.
    /// </summary>
    readonly Dictionary<ulong, int> slots = new();
    /// <summary>
    /// address, code and portText back the menu's text fields; session is kept only so
    /// CleanupSession can leave it.
    /// </summary>
    ISession session; string address = "127.0.0.1", code = "", portText = "7777";
    /// <summary>
    /// leaving is true only inside LeaveAsync and silences Disconnected and Stopped; relayPath
    /// records "dtls" or "wss" for log lines.
    /// </summary>
    bool leaving; string relayPath = "dtls";

    void Awake() {
        Instance = this;
        // runInBackground keeps networking ticking while the window is unfocused.
        Application.runInBackground = true; Application.targetFrameRate = 60;
        Network.ConnectionApprovalCallback += Approve; Network.OnClientConnectedCallback += Connected; Network.OnClientDisconnectCallback += Disconnected;
        Network.OnClientStopped += Stopped; Network.OnTransportFailure += TransportFailed;
        // Approval is enabled so every join passes through Approve, which compares the joiner's
        // ConnectionData with the same protocol string.
        Network.NetworkConfig.ConnectionApproval = true; Network.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(CoopRules.Protocol);
        gameObject.AddComponent<ScreenEffects>();
        if (GameMenu.ShouldRun) gameObject.AddComponent<GameMenu>();
    }
    void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response) {
        // Payloads over 128 bytes are not decoded and are judged as an empty string.
        var payload = request.Payload.Length <= 128 ? Encoding.UTF8.GetString(request.Payload) : "";
        response.Approved = CoopRules.AcceptConnection(payload, slots.Count, out var reason);
        // The decision is final here (Pending false), and a player object is created only for
        // approved clients.
        response.Reason = reason; response.CreatePlayerObject = response.Approved; response.Pending = false;
        // The "(autre build)" suffix marks a refusal where the protocol string differs, so
        // mismatched builds stand out in the log.
        if (!response.Approved) { UnityEngine.Debug.LogWarning("CONNEXION_REFUSEE " + reason + (payload != CoopRules.Protocol ? " (autre build)" : "")); return; }
        // Lowest unused slot: with slots {a:0, b:2} the loop tests 0, finds it taken, then settles
        // on 1.
        int slot = 0; while (slots.ContainsValue(slot)) slot++;
        slots[request.ClientNetworkId] = slot;
        response.Position = CoopRules.SpawnPosition(slot); response.Rotation = Quaternion.identity;
    }
    /// <summary>
    /// On the server, the new client's player object is moved to its slot's spawn point, and only
    /// if approval recorded a slot and the object exists.
    /// </summary>
    void Connected(ulong id) {
        if (Network.IsServer && slots.TryGetValue(id, out int slot) && Network.ConnectedClients.TryGetValue(id, out var client) && client.PlayerObject)
            client.PlayerObject.GetComponent<NetworkPlayer>().ResetForRound(CoopRules.SpawnPosition(slot));
        // The floor's engine follows the connected count (server only).
        if (Network.IsServer) ChapterNet.Instance?.HostSetPlayers(Network.ConnectedClientsIds.Count);
    }

    public async Task StartDirectAsync(bool host, string ip = "127.0.0.1", ushort port = 7777) {
        // ConnectionData is reset on each start so the approval payload always carries the current
        // protocol.
        if (Busy || Network.IsListening || leaving) return; Busy = true; Network.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(CoopRules.Protocol);
        Status = host ? "Ouverture de la session…" : "Connexion à l'équipe…";
        // Clearing slots drops ids left over from an earlier session that would otherwise hold
        // slots and count against capacity.
        try { slots.Clear(); var transport = Transport(false); var (address, targetPort) = CoopRules.SplitAddress(ip, port);
            // A joiner typing a host name gets it resolved and takes the first IPv4 result, so the
            // transport receives an IP literal; no IPv4 result throws into the catch.
            if (!host && !IPAddress.TryParse(address, out _)) address = (Array.Find(await Dns.GetHostAddressesAsync(address), a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString()) ?? throw new InvalidOperationException("No IPv4 address for " + address);
            transport.SetConnectionData(address, targetPort, host ? "0.0.0.0" : null);
            // A false start result is turned into an exception so that one catch handles every
            // failure.
            if (!(host ? Network.StartHost() : Network.StartClient())) throw new InvalidOperationException("Transport failed to start."); await WaitForConnection();
            Status = host ? "Session locale ouverte · 4 places" : "Équipe rejointe"; SetMenu(false);
        } catch (Exception ex) {
            UnityEngine.Debug.LogWarning("Direct connection: " + ex.Message);
            LastError = "Submersion " + UnityEngine.Application.version + " · direct " + ip + ":" + port + " · " + Describe(ex) + (string.IsNullOrEmpty(Network.DisconnectReason) ? "" : " | " + Network.DisconnectReason);
            string refused = HostRefusal();
            // Status prefers the host's own refusal text, then a port hint for hosts, then an
            // "address not answering" hint for clients.
            Status = refused != null && refused.Length > 0 ? refused
                : host ? "Impossible d'ouvrir la session locale : le port " + port + " est peut-être déjà pris."
                : "Personne ne répond à cette adresse. Pour une partie en ligne, utilise le code de session (champ du haut).";
            // Waiting for shutdown means IsListening is false before Busy clears, so an immediate
            // retry is not rejected by the guard.
            Network.Shutdown(false); await WaitForShutdown();
        } finally { Busy = false; }
    }

    public async Task StartInternetAsync(bool host, string joinCode = "") {
        if (Busy || Network.IsListening || leaving) return;
        // Without a cloud project id, online services cannot be used; this returns before Busy is
        // set.
        if (string.IsNullOrEmpty(Application.cloudProjectId)) { UnityEngine.Debug.LogWarning("SESSION_FAIL NotLinked: this build has no Unity Cloud project id");
            Status = "Le mode En ligne n'est pas encore activé dans cette version. Passez par Réseau local (adresse et port)."; return; }
        Busy = true; Network.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(CoopRules.Protocol);
        Status = "Connexion Internet…";
        try { slots.Clear(); if (UnityServices.State != ServicesInitializationState.Initialized) { var options = new InitializationOptions();
                // A "--profile" argument selects a separate authentication profile, letting
                // several instances on one machine sign in as different anonymous players.
                var profile = CommandLine.Value("--profile"); if (!string.IsNullOrEmpty(profile)) options.SetProfile(profile);
                await UnityServices.InitializeAsync(options); }
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
            // The host always uses the UDP transport with a DTLS relay. The session is private and
            // capped at CoopRules.MaxPlayers.
            if (host) { Transport(false); relayPath = "dtls";
                session = await MultiplayerService.Instance.CreateSessionAsync(new SessionOptions { MaxPlayers = CoopRules.MaxPlayers, IsPrivate = true, Name = "Submersion · Expédition" }.WithRelayNetwork()); }
            else session = await JoinAsync(joinCode.Trim().ToUpperInvariant());
            // JoinCode is published only after the connection is confirmed.
            await WaitForConnection(); JoinCode = session.Code;
            UnityEngine.Debug.Log("SESSION_CODE " + JoinCode);
            Status = "Équipe connectée"; SetMenu(false);
        } catch (Exception ex) {
            // The disconnect reason is captured before CleanupSession shuts the network down.
            var disconnectReason = Network != null ? Network.DisconnectReason : "";
            string refused = HostRefusal();
            // A non-empty refusal labels the reason as the host's; otherwise it is logged as a
            // transport reason.
            UnityEngine.Debug.LogWarning("SESSION_FAIL " + relayPath + " " + Describe(ex) + (string.IsNullOrEmpty(disconnectReason) ? "" : (refused.Length > 0 ? " | refus de l'hôte : " : " | transport : ") + disconnectReason));
            LastError = "Submersion " + UnityEngine.Application.version + " · en ligne " + relayPath + " · " + (host ? "hôte" : "code " + joinCode) + " · " + Describe(ex) + (string.IsNullOrEmpty(disconnectReason) ? "" : " | " + disconnectReason);
            await CleanupSession();
            Status = InternetFailure(ex, refused, host);
            UnityEngine.Debug.LogWarning("SESSION_STATUS " + Status);
        } finally { Busy = false; }
    }
    /// <summary>
    /// "--relay wss" forces WebSockets, "--relay dtls" skips the probe and keeps DTLS, "--relay
    /// bloque" runs the probe with no wait, and anything else runs the normal probe. With no
    /// argument, a probe returning false leads to WebSockets and relayPath "wss".
    /// </summary>
    async Task<ISession> JoinAsync(string joinCode) {
        // Sonde DTLS courte avant de rejoindre ; si elle reste muette, même code par WebSocket.
        var forced = CommandLine.Value("--relay");
        bool webSockets = forced == "wss" || (forced != "dtls" && !await DtlsReachable(forced == "bloque"));
        // The fallback message appears only when the probe chose WebSockets, not when it was
        // forced.
        if (webSockets && forced != "wss") Status = "Réseau qui filtre l'UDP : connexion par une autre voie…";
        // The transport's WebSocket flag is set to match the relay protocol requested in the join
        // options below.
        Transport(webSockets); relayPath = webSockets ? "wss" : "dtls"; UnityEngine.Debug.Log("SESSION_JOIN " + relayPath);
        var options = new JoinSessionOptions().WithNetworkOptions(new NetworkOptions
            { RelayProtocol = webSockets ? RelayProtocol.WSS : RelayProtocol.DTLS });
        return await MultiplayerService.Instance.JoinSessionByCodeAsync(joinCode, options);
    }
    // Vrai si un paquet DTLS atteint une allocation jetable (ou si la sonde elle-même échoue) ; arrêt au premier message.
    async Task<bool> DtlsReachable(bool mute) {
        var clock = Stopwatch.StartNew();
        NetworkDriver driver = default;
        try {
            // A throwaway one-player allocation gives the probe a relay endpoint of its own,
            // without touching the real session.
            var server = AllocationUtils.ToRelayServerData(await RelayService.Instance.CreateAllocationAsync(1), RelayProtocol.DTLS);
            NetworkSettings settings = default; settings.WithRelayParameters(ref server, 3000);
            driver = NetworkDriver.Create(settings);
            // A failed local bind counts as unreachable, so the join falls back to WebSockets.
            if (driver.Bind(NetworkEndpoint.AnyIpv4) != 0) { UnityEngine.Debug.LogWarning("SESSION_PROBE dtls : liaison locale refusée"); return false; }
            // The normal wait is 4 seconds; mute sets it to zero, so the loop gives up almost at
            // once unless the first poll is already established.
            double deadline = Time.realtimeSinceStartupAsDouble + (mute ? 0 : 4);
            while (true) {
                // Completing each scheduled update lets the driver advance the relay handshake
                // before the status is read.
                driver.ScheduleUpdate().Complete();
                var status = driver.GetRelayConnectionStatus();
                if (status == RelayConnectionStatus.Established) { UnityEngine.Debug.Log("SESSION_PROBE dtls ok " + clock.ElapsedMilliseconds + " ms"); return true; }
                // An invalid allocation ends the wait early instead of running until the deadline.
                if (status == RelayConnectionStatus.AllocationInvalid || Time.realtimeSinceStartupAsDouble > deadline) break;
                // Polls every 50 ms; destroying the component cancels the delay, and that
                // cancellation is rethrown below rather than treated as a probe error.
                await Task.Delay(50, destroyCancellationToken);
            }
            UnityEngine.Debug.LogWarning("SESSION_PROBE dtls muet après " + clock.ElapsedMilliseconds + " ms : WebSocket"); return false;
        } catch (OperationCanceledException) { throw; } catch (Exception ex) {
            // Any other probe error returns true, so the join goes ahead over DTLS.
            UnityEngine.Debug.LogWarning("SESSION_PROBE erreur " + Describe(ex)); return true;
        } finally { if (driver.IsCreated) driver.Dispose(); }
    }
    /// <summary>
    /// Returns an empty string, never null, when there is no reason or the reason starts with
    /// "[Disconnect Event]"; only other reasons count as the host's refusal.
    /// </summary>
    string HostRefusal() {
        var reason = Network != null ? Network.DisconnectReason : "";
        return !string.IsNullOrEmpty(reason) && !reason.StartsWith("[Disconnect Event]") ? reason : "";
    }
    UnityTransport Transport(bool webSockets, int attempts = DefaultAttempts) {
        // Configures the one UnityTransport on the NetworkManager object, applying the WebSocket
        // flag, attempt count and a 1000 ms connect timeout.
        var transport = Network.GetComponent<UnityTransport>(); transport.UseWebSockets = webSockets; transport.MaxConnectAttempts = attempts; transport.ConnectTimeoutMS = 1000; return transport;
    }
    // Traduit les échecs connus en phrases d'utilisateur ; le détail technique reste dans le journal.
    static string InternetFailure(Exception ex, string refused, bool host) {
        if (!string.IsNullOrEmpty(refused)) return refused;             // l'hôte a lui-même expliqué le refus
        string detail = Describe(ex);
        // Code-format errors are recognised only for joiners, by matching text anywhere in the
        // described exception chain.
        if (!host && (detail.Contains("invalid character") || detail.Contains("InvalidJoinCode")))
            return "Ce code n'est pas valide : recopie-le exactement comme il s'affiche chez l'hôte (le plus sûr : copier-coller).";
        // A missing session is found either as a typed SessionException anywhere in the chain or
        // by message text.
        if (!host && (Find<SessionException>(ex) is { Error: SessionError.SessionNotFound or SessionError.SessionNotFoundWhenJoining }
              || detail.Contains("LobbyNotFound") || detail.Contains("not found")))
            return "Aucune partie ouverte avec ce code. L'hôte en reçoit un nouveau à chaque partie : demande-lui celui affiché dans son salon.";
        if (detail.Contains("Failed to start the network manager"))
            return host ? "La partie en ligne n'a pas pu s'ouvrir. Un pare-feu ou un antivirus bloque peut-être Submersion : autorise-le, puis réessaie."
                        : "Impossible de joindre la partie. Un pare-feu ou un antivirus bloque peut-être Submersion : autorise-le, puis réessaie.";
        // This is the TimeoutException thrown by WaitForConnection.
        if (ex is TimeoutException)
            return host ? "La session en ligne ne s'est pas ouverte à temps. Réessaie." : "L'hôte ne répond pas. Vérifiez que vous avez exactement la même version du jeu, puis réessaie.";
        return "Connexion en ligne impossible. Vérifie ta connexion Internet, puis réessaie.";
    }
    /// <summary>
    /// Depth-first search of the InnerException chain, descending into every child of an
    /// AggregateException; the first match wins. An AggregateException wrapping a SessionException
    /// yields that SessionException.
    /// </summary>
    static T? Find<T>(Exception ex) where T : Exception {
        for (var e = ex; e != null; e = e.InnerException) {
            if (e is T match) return match;
            if (e is AggregateException group) foreach (var inner in group.InnerExceptions) if (Find<T>(inner) is { } found) return found;
        }
        return null;
    }
    static string Describe(Exception ex) {
        // Builds "Type: message <- Inner: message …"; for example "TimeoutException: Connection
        // timed out.".
        var text = ex.GetType().Name + ": " + ex.Message;
        // An AggregateException lists every inner exception and stops, rather than also following
        // its single InnerException.
        if (ex is AggregateException group) { foreach (var inner in group.InnerExceptions) text += " <- " + Describe(inner); return text; }
        return ex.InnerException != null ? text + " <- " + Describe(ex.InnerException) : text;
    }
    async Task WaitForConnection() {
        // Throws if the manager stops listening, such as after a refusal, so failure is reported
        // without waiting out the 15 seconds.
        double deadline = Time.realtimeSinceStartupAsDouble + 15;
        while (!Network.IsConnectedClient) {
            if (!Network.IsListening || Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("Connection timed out.");
            await Task.Delay(100, destroyCancellationToken);
        }
    }
    /// <summary>
    /// Returns once the manager is neither listening nor shutting down, or once Network is gone.
    /// </summary>
    async Task WaitForShutdown() { while (Network != null && (Network.IsListening || Network.ShutdownInProgress)) await Task.Delay(50, destroyCancellationToken); }
    /// <summary>
    /// session is cleared before any await, so a Stopped callback raised during shutdown sees null
    /// and starts no second cleanup.
    /// </summary>
    async Task CleanupSession() { var old = session; session = null;
        // A failed leave is only logged, so the network shutdown still happens.
        if (old != null) { try { await old.LeaveAsync(); } catch (Exception ex) { UnityEngine.Debug.LogWarning("Session cleanup: " + ex.Message); } }
        if (Network != null) { Network.Shutdown(); await WaitForShutdown(); }
        JoinCode = string.Empty; slots.Clear();
    }
    /// <summary>
    /// The menu opens at once; leaving stops Disconnected from overwriting Status and Stopped from
    /// cleaning up twice.
    /// </summary>
    public async Task LeaveAsync() { if (Busy || leaving) return; leaving = true; Busy = true; SetMenu(true);
        try { await CleanupSession(); Status = "Session quittée."; } finally { leaving = false; Busy = false; }
    }
    /// <summary>
    /// On the server the engine count excludes the leaving id if still listed: three listed
    /// including it gives 2.
    /// </summary>
    void Disconnected(ulong id) {
        // Any id frees its slot. Only a client losing its own link changes Status.
        // The floor's engine counts the others (the leaving id may still be listed).
        if (Network.IsServer) ChapterNet.Instance?.HostSetPlayers(Network.ConnectedClientsIds.Count - (Network.ConnectedClients.ContainsKey(id) ? 1 : 0));
        // A client reacts only to losing its own link, and not during a deliberate leave.
        slots.Remove(id); if (Network.IsServer || id != Network.LocalClientId || leaving) return;
        var reason = HostRefusal(); Status = reason != null && reason.Length > 0 ? reason : "Connexion à l'hôte perdue."; SetMenu(true);
    }
    /// <summary>
    /// Reopens the menu on any stop; cleanup runs only for an unplanned stop of an online session,
    /// and the Busy check keeps it clear of a start already in progress.
    /// </summary>
    async void Stopped(bool wasHost) { SetMenu(true); if (leaving || Busy || session == null) return; Busy = true; try { await CleanupSession(); } finally { Busy = false; } }
    void TransportFailed() { Status = "La connexion a été interrompue."; SetMenu(true); }
    void Update() {
        // Escape toggles the menu only while connected and when no interaction or notebook is open
        // or closed this same frame, so the press that closes a panel does not also open the menu.
        if (Keyboard.current?.escapeKey.wasPressedThisFrame == true && Active && !ChapterInteraction.BlocksInput && ChapterInteraction.ClosedFrame != Time.frameCount
            && !ChapterNet.NotebookOpen && ChapterNet.NotebookClosedFrame != Time.frameCount) SetMenu(!MenuOpen); RefreshCursor();
    }
    public void SetMenu(bool open) { MenuOpen = open; RefreshCursor(); }
    public void RefreshCursor() {
        // The cursor is freed whenever any menu, panel or notebook is showing, or when not
        // connected.
        bool ui = MenuOpen || !Active || ChapterInteraction.BlocksInput || ChapterNet.NotebookOpen || GameMenu.Visible;
        Cursor.lockState = ui ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = ui;
    }
    GUIStyle titleStyle, textStyle, smallStyle;
    /// <summary>
    /// UI is drawn in an 800-unit-tall virtual space: at 1080 pixels s is 1.35, so a 1920×1080
    /// screen gives w ≈ 1422 and h = 800.
    /// </summary>
    void OnGUI() { HudSkin.Use(); float s = Mathf.Clamp(Screen.height / 800f, 0.7f, 1.8f); GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
        float w = Screen.width / s, h = Screen.height / s;
        // Styles are built lazily because GUI.skin is only usable inside OnGUI.
        titleStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold };
        textStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
        smallStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
        textStyle.normal.textColor = smallStyle.normal.textColor = Color.white;
        GUI.skin.button.fontSize = 15; GUI.skin.button.fixedHeight = 35; GUI.skin.textField.fontSize = 16; GUI.skin.textField.fixedHeight = 30;
        // When GameMenu exists it draws the menu itself; this panel is only a fallback.
        if (GameMenu.Instance && (MenuOpen || !Active || GameMenu.Visible)) return;
        if (MenuOpen || !Active) { GUI.Box(new Rect(w / 2 - 250, h / 2 - 300, 500, 600), ""); GUILayout.BeginArea(new Rect(w / 2 - 220, h / 2 - 280, 440, 560));
            GUILayout.Label("SUBMERSION", titleStyle); GUILayout.Label("PANNEAU DE DÉVELOPPEMENT", textStyle); GUILayout.Space(12);
            // Controls are greyed out while an operation is Busy.
            GUILayout.Label(Status, textStyle); GUILayout.Space(12); GUI.enabled = !Busy;
            if (Active) { if (!string.IsNullOrEmpty(JoinCode)) { GUILayout.Label("Code de session : " + JoinCode, textStyle); if (GUILayout.Button("Copier le code")) GUIUtility.systemCopyBuffer = JoinCode; } if (GUILayout.Button("Reprendre")) SetMenu(false); if (GUILayout.Button("Quitter la session")) _ = LeaveAsync(); }
            else { if (GUILayout.Button("Créer une session Internet")) _ = StartInternetAsync(true, ""); code = GUILayout.TextField(code, 12); if (GUILayout.Button("Rejoindre avec le code") && !string.IsNullOrWhiteSpace(code)) _ = StartInternetAsync(false, code);
                GUILayout.Space(14); GUILayout.Label("RÉSEAU LOCAL / MÊME ORDINATEUR", smallStyle); address = GUILayout.TextField(address, 64); portText = GUILayout.TextField(portText, 5);
                // The port must parse as 1–65535 for either local button to work; hosting always
                // passes the loopback address.
                bool validPort = ushort.TryParse(portText, out var port) && port > 0; GUI.enabled = !Busy && validPort; if (GUILayout.Button("Héberger en local")) _ = StartDirectAsync(true, "127.0.0.1", port); if (GUILayout.Button("Rejoindre l'adresse")) _ = StartDirectAsync(false, address, port); GUI.enabled = !Busy; }
            GUILayout.Space(15); GUILayout.Label("ZQSD / WASD · se déplacer     Maj · courir\nEspace · sauter     Souris · regarder\nE · interagir     1–3 · choisir un objet\nG · poser     Clic gauche · lancer     Échap · menu", smallStyle); GUI.enabled = true; GUILayout.EndArea(); return; }
        // The HUD is hidden until a local player exists and while the chapter intro plays.
        var local = LocalPlayer; if (!local || ChapterIntro.Playing) return;
        TeamCallsView.Draw(local, w, h, s);
        GUI.Label(new Rect(w / 2 - 5, h / 2 - 12, 20, 25), "+", textStyle);
        GUI.Label(new Rect(w / 2 - 200, h / 2 + 30, 400, 35), local.Prompt, textStyle); if (Time.unscaledTime < local.FeedbackUntil) GUI.Label(new Rect(w / 2 - 200, h / 2 + 65, 400, 50), local.Feedback, textStyle);
        // Max(1, n) avoids dividing by zero when the inventory is empty. With w 1422 and n 3, the
        // width is min(155, 454.7) = 155 and x0 = 711 − 3·161/2 = 469.5.
        int n = local.Inventory.Count; float slotW = Mathf.Min(155f, (w - 40f) / Mathf.Max(1, n) - 6f); float x0 = w / 2 - n * (slotW + 6) / 2;
        for (int i = 0; i < n; i++) {
            string label = "Vide";
            // Inventory holds network object ids; an id that is not spawned or has no NetworkItem
            // shows as "Vide".
            if (Network.SpawnManager.SpawnedObjects.TryGetValue(local.Inventory[i], out var spawned) && spawned.TryGetComponent(out NetworkItem item)) label = item.Label;
            // The selected slot is cyan, empty slots are dimmed and others are white.
            GUI.color = i == local.SelectedSlot.Value ? new Color(.4f, .9f, .9f) : label == "Vide" ? new Color(1, 1, 1, .55f) : Color.white;
            // The tenth slot's key shows as 0; wide slots keep the key on the label's line, narrow
            // ones put the label below it.
            string key = ((i + 1) % 10).ToString() + (slotW > 110f ? "  ·  " : "\n");
            // Le libellé est tronqué pour tenir dans le rectangle : "[raccourci] intitulé", pas un chevauchement de boîtes.
            string shown = label;
            var inv = GUI.skin.box;
            // Characters are cut one at a time until the key, the label and "…" fit within the
            // slot less 8 units of padding, always keeping at least one character.
            if (inv.CalcSize(new GUIContent(key + label)).x > slotW - 8f) {
                while (shown.Length > 1 && inv.CalcSize(new GUIContent(key + shown + "…")).x > slotW - 8f) shown = shown[..^1];
                shown = shown.TrimEnd() + "…";
            }
            GUI.Box(new Rect(x0 + i * (slotW + 6), h - 75, slotW, 48), key + shown);
        }
        GUI.color = Color.white; GUI.Label(new Rect(22, h - 35, 900, 25), Controls.Display(Act.Interact) + " · interagir     " + Controls.Display(Act.Help) + " · appel     " + Controls.Display(Act.Hint) + " · indice     " + Controls.Display(Act.Map) + " · plan     " + Controls.Display(Act.View) + " · vue 1re/3e pers.     " + Controls.Display(Act.Drop) + " · poser     Échap · menu", smallStyle);
    }
    /// <summary>
    /// Unsubscribes every callback that Awake added, clears Instance only if it still points here,
    /// and frees the cursor.
    /// </summary>
    void OnDestroy() { if (Network != null) { Network.ConnectionApprovalCallback -= Approve; Network.OnClientConnectedCallback -= Connected; Network.OnClientDisconnectCallback -= Disconnected; Network.OnClientStopped -= Stopped; Network.OnTransportFailure -= TransportFailed; } if (Instance == this) Instance = null; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
}
}
