using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Services.Account
{
    /// <summary>
    /// Estado da conta do usuário autenticado com a Apolo.
    ///
    /// A sessão é usada para a nuvem, e o app nunca sai sozinho: expirou, marca como encerrada e
    /// pede novo login.
    ///
    /// ── Renovação ──
    /// Só existe UM caminho de renovação: este, serializado por um único semáforo em processo E por
    /// um arquivo de lock entre processos. Se outro processo já renovou, este aproveita o resultado
    /// gravado no arquivo. Só a renovação chama a API; consultar o token guardado nunca a chama.
    /// </summary>
    public sealed class AccountSession
    {
        private const string EndedMessage = "Sua sessão expirou. Entre novamente.";

        private readonly ApoloApiClient _api;
        private readonly ISessionStore _store;
        private readonly Func<DateTime> _clock;
        private SessionRecord? _current;
        /// <summary>
        /// Every login and logout bumps this counter. A renewal captures it at the start and
        /// discards its own result if the value changed, so a refresh that finishes after a logout
        /// or a newer login never publishes its pair.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True when the last Save reported failure. The next renewal rewrites the in-memory record
        /// before comparing with the file, so an older file never replaces a newer pair held in
        /// memory.
        /// </summary>
        private bool _savePending;
        /// <summary>
        /// Serializes login, renewal and logout cleanup within this process. The file lock covers
        /// other processes. The gate is always taken first and the file lock second.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards only reads and writes of _current. It is never held across an await or while
        /// Changed handlers run.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>Último usuário autenticado com sucesso. Sobrevive ao fim da sessão, para a tela
        /// de login lembrar quem acabou de sair.</summary>
        public ApoloUser? LastUser { get; private set; }

        /// <summary>Motivo do último encerramento (null se nunca encerrou).</summary>
        public SessionEndReason LastEndReason { get; private set; }

        /// <summary>E-mail da última sessão encerrada, para a tela de login não mostrar em branco.</summary>
        public string? LastEmail { get; private set; }

        public AccountSession(
            ApoloApiClient api,
            ISessionStore? store = null,
            Func<DateTime>? utcNow = null)
        {
            _api = api;
            _store = store ?? SessionFileStore.CreateDefault();
            // The clock is injected so tests can control expiry checks and the receive timestamps.
            _clock = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Lido sob lock, então quem lê pega um par consistente. Nunca chama a API.
        /// </summary>
        public SessionRecord? Current
        {
            get { lock (_sync) { return _current; } }
        }

        public SessionState State => SessionPolicy.Evaluate(Current);

        /// <summary>Relógio usado nos motivos e instantes de sessão, injetado para o teste.</summary>
        public DateTime UtcNow => _clock();

        public event Action? Changed;

        /// <summary>
        /// Prazo da espera pelo lock entre processos. 30s dá folga e ainda não segura um clique.
        /// </summary>
        public static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Prepara a sessão guardada, migrando a legada quando não há arquivo de sessão.
        /// Devolve a sessão (nula quando o arquivo não existe e não há legada).
        /// </summary>
        public SessionRecord? Restore(SettingsManager.AccountSettings? legacy = null, Action? saveLegacy = null)
        {
            // Only a Missing file triggers migration. An Unreadable file is left alone rather than
            // being overwritten with legacy data.
            var read = _store.Read();
            SessionRecord? record = read.Record;

            // Versões anteriores guardavam o par em `AccountSettings`.
            if (read.Status == SessionFileStatus.None && legacy != null)
            {
                // These checks run before and after Take, so legacy settings are saved only when
                // the migration actually cleared their auth fields.
                bool hadAuthState = !string.IsNullOrEmpty(legacy.ProtectedSessionBlob) ||
                                    !string.IsNullOrEmpty(legacy.ApoloToken);

                SessionRecord? migrated = LegacySessionMigration.Take(legacy);
                bool stillHasAuthState = !string.IsNullOrEmpty(legacy.ProtectedSessionBlob) ||
                                         !string.IsNullOrEmpty(legacy.ApoloToken);

                if (migrated != null)
                {
                    _store.Save(migrated);
                    record = migrated;
                }

                if (hadAuthState && !stillHasAuthState)
                    saveLegacy?.Invoke();
            }

            lock (_sync)
                _current = record;
            return record;
        }

        /// <summary>Início sem login: um refresh pelo caminho único, que valida direto quando não há
        /// par (migração legada sem refresh). Falha grave nunca vira "logado por fora" nem sessão morta.</summary>
        public Task<SessionRenewResult> StartAsync(CancellationToken ct = default)
            => RenewAsync(force: false, ct: ct);

        /// <summary>Login manual. Tenta revogar o refresh antigo só depois de publicar o novo e
        /// liberar o lock, para nunca travar um caminho de renovação esperando esta chamada de rede.
        /// Revogação antiga é best-effort.</summary>
        public async Task<ApoloUser> LoginAsync(string email, string password, CancellationToken ct = default)
        {
            ApoloAuthResult result = await _api.LoginAsync(email, password).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(result.Token))
                throw new ApoloApiException("Resposta inesperada do servidor.");

            // Bumped before waiting on the gate, so a renewal already in flight sees itself as
            // stale and won't overwrite this login's pair.
            Interlocked.Increment(ref _generation);

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Memory and file may hold the same refresh token. The ordinal set makes sure each
                // one is revoked only once.
                var toRevoke = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                SessionRecord? known = Current;
                if (known?.CanRenew == true) toRevoke.Add(known.RefreshToken);

                using (IDisposable? fileLock = await _store.TryAcquireLockAsync(LockTimeout, ct).ConfigureAwait(false))
                {
                    SessionRecord? fromFile = _store.Read().Record;
                    if (fromFile?.CanRenew == true) toRevoke.Add(fromFile.RefreshToken);

                    var record = new SessionRecord
                    {
                        Token = result.Token,
                        RefreshToken = result.RefreshToken,
                        UserName = result.User.Name,
                        UserEmail = result.User.Email,
                        TokenReceivedAtUtc = _clock(),
                    };

                    SaveOrLog(record);
                    LastUser = result.User;
                    LastEndReason = SessionEndReason.None;
                    SetCurrent(record);
                    // If the server handed back the same refresh token, it must never be revoked,
                    // because it is the one just published.
                    toRevoke.Remove(record.RefreshToken);
                }

                // Revocations are not awaited, so the gate is never held across these network
                // calls.
                foreach (string old in toRevoke)
                    _ = RevokeQuietlyAsync(old);

                return result.User;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Encerra de imediato no app e revoga na nuvem sem segurar o lock de renovação. Uma renovação
        /// em curso descarta o refresh pelo lock, então nunca grava um par novo depois do logout.
        /// </summary>
        public Task LogoutAsync()
        {
            // The bump makes any in-flight renewal stale. The captured value lets
            // FinishLogoutAsync skip the file if a new login follows.
            int generation = Interlocked.Increment(ref _generation);

            SessionRecord? current = Current;
            LastEmail = current?.UserEmail ?? LastEmail;
            LastEndReason = SessionEndReason.SignedOut;

            // O app sai primeiro; a revogação na nuvem segue em segundo plano.
            _savePending = false;
            // The file is removed before Changed fires. Other processes then see Missing on their
            // next renewal and end with EndedElsewhere.
            _store.Delete();
            SetCurrent(null);

            // Runs in the background so the caller returns without waiting for the gate or the
            // network.
            return Task.Run(() => FinishLogoutAsync(current?.RefreshToken, generation));
        }

        /// <summary>
        /// Token para a autorização das chamadas. Consulta o guardado; renova se expirou; entrega nulo
        /// se acabou. Nunca chama a API para consultar.
        /// </summary>
        public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
        {
            SessionRecord? current = Current;
            if (current == null) return null;

            if (SessionPolicy.IsAccessTokenExpired(current, _clock()))
                await RenewAsync(force: false, ct: ct).ConfigureAwait(false);

            // After an Unavailable renewal this still returns the old, expired token. After Ended
            // it returns null.
            return Current?.Token;
        }

        /// <summary>Resposta 401 a uma chamada com <paramref name="rejectedToken"/>. Renova e devolve o
        /// token novo para repetir UMA vez, ou nulo se a sessão acabou. Só repete quando o token
        /// vigente é mesmo o que foi rejeitado.</summary>
        public async Task<string?> RenewAfterUnauthorizedAsync(string rejectedToken, CancellationToken ct = default)
        {
            // The rejected token forces a refresh even when the expiry estimate says the token is
            // fresh. If another caller already renewed, the token differs and no second refresh
            // happens.
            await RenewAsync(force: false, rejectedToken: rejectedToken, ct: ct).ConfigureAwait(false);
            string? fresh = Current?.Token;
            // Null when the token didn't change, so the caller never retries with the same
            // rejected token.
            return fresh != null && fresh != rejectedToken ? fresh : null;
        }

        /// <summary>
        /// Renova a sessão. Serializado pelo lock, e o arquivo nunca vence a memória com versão antiga.
        /// A falha segura nunca apaga uma sessão atual que ela não tenha provado estar morta.
        /// </summary>
        public async Task<SessionRenewResult> RenewAsync(
            bool force = false,
            string? rejectedToken = null,
            CancellationToken ct = default)
        {
            // Captured before waiting on the gate, so a login or logout that happens during the
            // wait marks this call stale.
            int generation = Volatile.Read(ref _generation);

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (IsStale(generation) || Current == null)
                    return CurrentOutcome();

                SessionRecord current;
                SessionFileRead file;
                bool tokenAlreadyRejected;
                ApoloAuthResult result;
                SessionRecord record;

                using (IDisposable? fileLock = await _store.TryAcquireLockAsync(LockTimeout, ct).ConfigureAwait(false))
                {
                    // A null lock means the 30s wait ran out. The result is Unavailable and the
                    // session is kept.
                    if (fileLock == null)
                        return new SessionRenewResult(SessionRenewal.Unavailable,
                            "Não foi possível renovar a sessão agora. Tente novamente.");

                    // Checked again because a login or logout may have happened while waiting for
                    // the file lock.
                    if (IsStale(generation) || Current is not SessionRecord atRelease) return CurrentOutcome();
                    current = atRelease;

                    // Só a renovação lê o arquivo: a consulta do token guardado não toca o disco.
                    file = _store.Read();
                    // An unreadable file is not proof that the session is dead, so the session is
                    // kept.
                    if (file.Status == SessionFileStatus.Unreadable)
                        return new SessionRenewResult(SessionRenewal.Unavailable,
                            "Não foi possível ler a sessão salva. Tente novamente.");

                    // Memory is newer than disk here, so it is rewritten and the file comparison
                    // is skipped.
                    if (_savePending)
                        SaveOrLog(current);
                    else if (file.Status == SessionFileStatus.None)
                    {
                        // Apagado por OUTRO processo: ele deixou a sessão terminada, então herda o
                        // encerramento.
                        if (current.CanRenew) _ = RevokeQuietlyAsync(current.RefreshToken);
                        End(SessionEndReason.EndedElsewhere);
                        return new SessionRenewResult(SessionRenewal.Ended, EndedMessage);
                    }
                    else if (file.Record is SessionRecord onDisk &&
                             (onDisk.Token != current.Token || onDisk.RefreshToken != current.RefreshToken))
                    {
                        // Another process already renewed. Adopting its pair avoids sending a
                        // refresh token that process already exchanged.
                        SetCurrent(onDisk);
                        current = onDisk;
                    }

                    // A rejection counts only while the rejected token is still current. If the
                    // disk held a newer pair, the rejection refers to an older token.
                    tokenAlreadyRejected = rejectedToken != null && rejectedToken == current.Token;
                    // Reports Fresh without a network call when renewal is not forced, the token
                    // was not rejected and it has not expired. This covers the case where another
                    // process just renewed.
                    if (!force && !tokenAlreadyRejected && !SessionPolicy.IsAccessTokenExpired(current, _clock()))
                        return new SessionRenewResult(SessionRenewal.Fresh);

                    if (!current.CanRenew)
                        return await ValidateWithoutRefreshTokenAsync(current, generation).ConfigureAwait(false);

                    try
                    {
                        // The call runs while both locks are held, which is why other processes
                        // may wait up to LockTimeout.
                        result = await _api.RefreshAsync(current.RefreshToken).ConfigureAwait(false);
                    }
                    catch (ApoloApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (IsStale(generation)) return CurrentOutcome();
                        End(SessionEndReason.ServerRejected);
                        return new SessionRenewResult(SessionRenewal.Ended, EndedMessage);
                    }
                    catch (ApoloApiException ex)
                    {
                        return new SessionRenewResult(SessionRenewal.Unavailable, ex.Message);
                    }

                    if (IsStale(generation))
                    {
                        // A login or logout happened during the call. The new pair is revoked and
                        // never saved.
                        await RevokeQuietlyAsync(result.RefreshToken).ConfigureAwait(false);
                        return CurrentOutcome();
                    }

                    if (string.IsNullOrWhiteSpace(result.Token) || string.IsNullOrWhiteSpace(result.RefreshToken))
                        return new SessionRenewResult(SessionRenewal.Unavailable, "Resposta inesperada do servidor.");

                    record = new SessionRecord
                    {
                        Token = result.Token,
                        RefreshToken = result.RefreshToken,
                        UserName = string.IsNullOrWhiteSpace(result.User.Name) ? current.UserName : result.User.Name,
                        UserEmail = string.IsNullOrWhiteSpace(result.User.Email) ? current.UserEmail : result.User.Email,
                        TokenReceivedAtUtc = _clock(),
                    };

                    // Saved before publishing. If the save fails, _savePending makes the next
                    // renewal write the pair again.
                    SaveOrLog(record);
                    LastUser = result.User;
                    SetCurrent(record);
                    return new SessionRenewResult(SessionRenewal.Renewed);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Sessão sem refresh (legada): valida o token em users/me, distinguindo "rejeitado"
        /// de "não consegui ver".</summary>
        private async Task<SessionRenewResult> ValidateWithoutRefreshTokenAsync(
            SessionRecord current, int generation)
        {
            ApoloUser user;
            try
            {
                user = await _api.GetMeAsync(current.Token).ConfigureAwait(false);
                if (IsStale(generation)) return CurrentOutcome();

                var validated = current.Clone();
                validated.UserName = user.Name;
                validated.UserEmail = user.Email;
                SaveOrLog(validated);
                LastUser = user;
                SetCurrent(validated);
                return new SessionRenewResult(SessionRenewal.Validated);
            }
            catch (ApoloApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (IsStale(generation)) return CurrentOutcome();
                End(SessionEndReason.ServerRejected);
                return new SessionRenewResult(SessionRenewal.Ended, EndedMessage);
            }
            catch (ApoloApiException ex)
            {
                return new SessionRenewResult(SessionRenewal.Unavailable, ex.Message);
            }
        }

        /// <summary>Conclui o logout: revoga, fora do lock, o refresh da sessão encerrada e o que o
        /// arquivo ainda anuncia. Best-effort, e falha de disco não aborta o logout.</summary>
        private async Task FinishLogoutAsync(string? refreshToken, int generation)
        {
            var toRevoke = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // A null or blank token is skipped, so a logout with no session only revokes what the
            // file holds.
            if (!string.IsNullOrWhiteSpace(refreshToken)) toRevoke.Add(refreshToken!);

            // No cancellation token is passed, so cleanup always runs to completion.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // When stale, a newer login owns the file, so it is left untouched. The old token
                // is still revoked.
                if (!IsStale(generation))
                {
                    using IDisposable? fileLock = await _store.TryAcquireLockAsync(LockTimeout).ConfigureAwait(false);
                    SessionRecord? fromFile = _store.Read().Record;
                    // Another process may have written a newer pair after this one was read, so
                    // that pair is revoked too.
                    if (fromFile?.CanRenew == true) toRevoke.Add(fromFile.RefreshToken);
                    // Apaga o arquivo: o registro encerrado não pode voltar.
                    _store.Delete();
                }
            }
            catch (Exception)
            {
                // Disco indisponível não aborta o logout; a revogação segue.
            }
            finally
            {
                _gate.Release();
            }

            // Revocations are awaited one after another, outside the gate.
            foreach (string apoloRefreshToken in toRevoke)
                await RevokeQuietlyAsync(apoloRefreshToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Salva sem derrubar a sessão persistida: falha de disco mantém a ATUAL em memória (a próxima
        /// renovação regrava o par completo).
        /// </summary>
        private void SaveOrLog(SessionRecord record)
        {
            // Save returns false on failure. The flag is cleared again by the next successful
            // save.
            _savePending = !_store.Save(record);
        }

        private void End(SessionEndReason reason)
        {
            // Keeps the previous LastEmail when no session is current.
            LastEmail = Current?.UserEmail ?? LastEmail;
            LastEndReason = reason;
            _savePending = false;
            _store.Delete();
            SetCurrent(null);
        }

        private bool IsStale(int generation) => generation != Volatile.Read(ref _generation);

        private SessionRenewResult CurrentOutcome()
        {
            // Used when this call must not act. It reports the state as it is without changing it.
            return Current == null
                ? new SessionRenewResult(SessionRenewal.Ended)
                : new SessionRenewResult(SessionRenewal.Fresh);
        }

        private async Task RevokeQuietlyAsync(string refreshToken)
        {
            try
            {
                // Any failure is swallowed, not only ApoloApiException.
                await _api.LogoutAsync(refreshToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A revogação na nuvem é rede de segurança; o estado da sessão nunca depende dela.
            }
        }

        private void SetCurrent(SessionRecord? record)
        {
            bool changed;
            lock (_sync)
            {
                SessionRecord? before = _current;
                // Only token, refresh token, name and email count as a change. A record that
                // differs only in TokenReceivedAtUtc does not raise Changed.
                changed = (before == null) != (record == null)
                    || (before != null && record != null && (
                        before.Token != record.Token ||
                        before.RefreshToken != record.RefreshToken ||
                        before.UserName != record.UserName ||
                        before.UserEmail != record.UserEmail));
                _current = record;
            }

            // Raised outside _sync, so a handler never runs while the lock is held.
            if (!changed) return;

            try
            {
                Changed?.Invoke();
            }
            catch (Exception)
            {
                // Observador não pode derrubar a atualização da sessão.
            }
        }
    }
}
