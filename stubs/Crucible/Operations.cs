// Stands in for the framework's authority-checked operations (Crucible's operation registry,
// request client and their message types): a request is encoded with the operation's codec, run
// by its handler on the authority, and the reply decoded for the caller. The game stand-in is
// server and client in one process, so a request reaches the handler directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public string Id { get; }
        public Version Version { get; }
        public OperationDescriptor(string id, Version version) { Id = id ?? throw new ArgumentNullException(nameof(id)); Version = version; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    /// <summary>What the handler knows about a request: who sent it and in which session.</summary>
    public sealed class AuthorityContext
    {
        public bool IsLocal { get; }
        public string SenderId { get; }
        public SessionSnapshot Session { get; }
        internal bool DecisionMade { get; private set; }

        internal AuthorityContext(bool isLocal, string senderId, SessionSnapshot session) { IsLocal = isLocal; SenderId = senderId; Session = session; }

        /// <summary>The handler has changed state; the request must not be retried.</summary>
        public void MarkDecisionMade() => DecisionMade = true;
    }

    public sealed class OperationExecution<T>
    {
        internal bool Succeeded { get; }
        internal T Reply { get; }
        internal string Code { get; }
        private OperationExecution(bool succeeded, T reply, string code) { Succeeded = succeeded; Reply = reply; Code = code; }
        public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(true, reply, "");
        public static OperationExecution<T> Rejected(string code) => new OperationExecution<T>(false, default, code ?? "");
    }

    public enum OperationState { Unknown, Succeeded, Rejected, Failed }

    public sealed class OperationResult<T>
    {
        public OperationState State { get; }
        public T Reply { get; }
        public string Code { get; }
        internal OperationResult(OperationState state, T reply, string code) { State = state; Reply = reply; Code = code; }
    }

    public sealed class OperationRegistry
    {
        private readonly Dictionary<string, Func<AuthorityContext, byte[], Tuple<OperationState, byte[], string>>> handlers =
            new Dictionary<string, Func<AuthorityContext, byte[], Tuple<OperationState, byte[], string>>>(StringComparer.Ordinal);
        private readonly Dictionary<string, object> codecs = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Registers the authority's handler for an operation; admit, when given, screens requests first.</summary>
        public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor, IOperationCodec<TRequest, TReply> codec,
            Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler, Func<AuthorityContext, bool> admit = null)
        {
            if (owner == null || !owner.IsActive) throw new InvalidOperationException("Operation owner is not registered.");
            if (codec == null) throw new ArgumentNullException(nameof(codec));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            string id = descriptor.Id;
            if (handlers.ContainsKey(id)) throw new InvalidOperationException("Operation already registered: " + id);
            handlers[id] = (context, bytes) =>
            {
                if (admit != null && !admit(context)) return Tuple.Create(OperationState.Rejected, (byte[])null, "NotAdmitted");
                OperationExecution<TReply> execution = handler(context, codec.DecodeRequest(bytes));
                if (execution == null) return Tuple.Create(OperationState.Failed, (byte[])null, "NoExecution");
                return execution.Succeeded
                    ? Tuple.Create(OperationState.Succeeded, codec.EncodeReply(execution.Reply), "")
                    : Tuple.Create(OperationState.Rejected, (byte[])null, execution.Code);
            };
            codecs[id] = codec;
            var lease = new Lease(() => { handlers.Remove(id); codecs.Remove(id); });
            owner.Own(lease);
            return lease;
        }

        internal bool TryGet<TRequest, TReply>(string id, out IOperationCodec<TRequest, TReply> codec, out Func<AuthorityContext, byte[], Tuple<OperationState, byte[], string>> handler)
        {
            codec = null; handler = null;
            if (!codecs.TryGetValue(id, out object found) || !(found is IOperationCodec<TRequest, TReply> typed)) return false;
            codec = typed; handler = handlers[id];
            return true;
        }
    }

    /// <summary>Sends a request to the authority and hands back its decoded reply.</summary>
    public sealed class RequestClient
    {
        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operation, TRequest request, CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancellation);
            SessionSnapshot session = Plugin.Session;
            if (!Plugin.IsReady || !session.AuthorityReady)
                return Task.FromResult(new OperationResult<TReply>(OperationState.Failed, default, "NoAuthority"));
            if (!Plugin.Services.Operations.TryGet(operation, out IOperationCodec<TRequest, TReply> codec, out var handler))
                return Task.FromResult(new OperationResult<TReply>(OperationState.Failed, default, "UnknownOperation"));
            try
            {
                byte[] sent = codec.EncodeRequest(request);
                var context = new AuthorityContext(true, ZDOMan.GetSessionID().ToString(CultureInfo.InvariantCulture), session);
                Tuple<OperationState, byte[], string> answer = handler(context, sent);
                TReply reply = answer.Item1 == OperationState.Succeeded ? codec.DecodeReply(answer.Item2) : default;
                return Task.FromResult(new OperationResult<TReply>(answer.Item1, reply, answer.Item3));
            }
            catch (Exception exception)
            {
                return Task.FromResult(new OperationResult<TReply>(OperationState.Failed, default, exception.GetType().Name));
            }
        }
    }

    /// <summary>An opaque unique token, written as 32 lowercase hex digits.</summary>
    public readonly struct InstanceToken
    {
        public string Value { get; }
        private InstanceToken(string value) { Value = value; }

        public static InstanceToken New() => new InstanceToken(Guid.NewGuid().ToString("N"));

        public static bool TryParse(string text, out InstanceToken token)
        {
            token = default;
            if (!IsValid(text)) return false;
            token = new InstanceToken(text);
            return true;
        }

        public static bool IsValid(string text) =>
            text != null && text.Length == 32 && Guid.TryParseExact(text, "N", out Guid parsed) && parsed != Guid.Empty && parsed.ToString("N") == text;
    }
}
