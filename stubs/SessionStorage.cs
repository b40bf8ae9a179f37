// Stand-in for the host application's session and medium connection storage: kept in memory. A write
// transaction works on a copy, and only its Commit stores that copy.
using System;
using System.Collections.Generic;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.SessionStorage
{
    public interface ISessionDataTransaction : IDisposable
    {
        SessionData Session { get; set; }
        void Commit();
    }

    public interface ISessionStorage
    {
        /// <summary>
        /// The stored session, or null when there is none.
        /// </summary>
        SessionData GetSessionForRead(string sessionId);
        bool TryGetSessionForWrite(string sessionId, out ISessionDataTransaction transaction);
        /// <summary>
        /// Also for an id that has no session yet.
        /// </summary>
        ISessionDataTransaction GetSessionForWrite(string sessionId);
    }

    public interface IMediumConnectionSessionTransaction : IDisposable
    {
        MediumConnectionSession Session { get; }
        void Commit();
    }

    public interface IMediumConnectionStorage
    {
        bool TryFindMediumConnectionForRead(string sessionId, out MediumConnectionSession mediumConnectionSession);
        bool TryFindMediumConnectionForWrite(string sessionId, out IMediumConnectionSessionTransaction transaction);
    }

    [Export(typeof(ISessionStorage), IsSingleton = true)]
    internal class SessionStorage : ISessionStorage
    {
        private readonly Dictionary<string, SessionData> sessions = new Dictionary<string, SessionData>();

        public SessionData GetSessionForRead(string sessionId)
        {
            return this.sessions.GetValueOrDefault(sessionId);
        }

        public bool TryGetSessionForWrite(string sessionId, out ISessionDataTransaction transaction)
        {
            transaction = this.sessions.ContainsKey(sessionId) ? this.GetSessionForWrite(sessionId) : null;
            return transaction != null;
        }

        public ISessionDataTransaction GetSessionForWrite(string sessionId)
        {
            return new Transaction(this.sessions, sessionId);
        }

        private class Transaction : ISessionDataTransaction
        {
            private readonly Dictionary<string, SessionData> sessions;
            private readonly string sessionId;

            public Transaction(Dictionary<string, SessionData> sessions, string sessionId)
            {
                this.sessions = sessions;
                this.sessionId = sessionId;
                this.Session = sessions.GetValueOrDefault(sessionId)?.Copy();
            }

            public SessionData Session { get; set; }

            public void Commit()
            {
                this.sessions[this.sessionId] = this.Session;
            }

            public void Dispose()
            {
            }
        }
    }

    [Export(typeof(IMediumConnectionStorage), IsSingleton = true)]
    public class MediumConnectionStorage : IMediumConnectionStorage
    {
        private readonly Dictionary<string, MediumConnectionSession> connections = new Dictionary<string, MediumConnectionSession>();

        /// <summary>
        /// For the host: the connection of a session to its instruments.
        /// </summary>
        public void Add(MediumConnectionSession mediumConnectionSession)
        {
            this.connections[mediumConnectionSession.SessionId] = mediumConnectionSession;
        }

        public bool TryFindMediumConnectionForRead(string sessionId, out MediumConnectionSession mediumConnectionSession)
        {
            return this.connections.TryGetValue(sessionId, out mediumConnectionSession);
        }

        public bool TryFindMediumConnectionForWrite(string sessionId, out IMediumConnectionSessionTransaction transaction)
        {
            transaction = this.connections.TryGetValue(sessionId, out var stored) ? new Transaction(this, stored) : null;
            return transaction != null;
        }

        private class Transaction : IMediumConnectionSessionTransaction
        {
            private readonly MediumConnectionStorage storage;

            public Transaction(MediumConnectionStorage storage, MediumConnectionSession stored)
            {
                this.storage = storage;
                this.Session = new MediumConnectionSession
                {
                    SessionId = stored.SessionId,
                    MediumConnectionId = stored.MediumConnectionId,
                    ConnectionState = stored.ConnectionState?.Select(s => new InstrumentConnectionState { ConnectionStatus = s.ConnectionStatus, CommunicationPort = s.CommunicationPort })
                };
            }

            public MediumConnectionSession Session { get; }

            public void Commit()
            {
                this.storage.Add(this.Session);
            }

            public void Dispose()
            {
            }
        }
    }
}
