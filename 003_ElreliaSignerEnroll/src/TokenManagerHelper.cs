/*
 * Gives the same slot and login helpers as TokenManager, but each instance works from a
 * session-data object stored in a static field, not from one passed on every call. The module path
 * loads a module for each call and disposes it when the action returns, so the slot and any
 * session handed out are usable only inside the action. The SafeNet path opens, logs in and closes
 * a session on each call. GetAllSlot lists slots through Pkcs11Admin instead. Failures are
 * reported to TreeLogger and rethrown.
 */
using System;
using System.Collections.Generic;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet;
using Slot = Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Slot;

namespace Elrelia.Signer.Enroll
{
    public class TokenManagerHelper
    {
        public delegate void SessionAction(Session aSession);

        public delegate void SlotAction(Elrelia.Signer.Enroll.Pkcs11.Slot aSlot);

        public delegate void SafeNetSessionAction(Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Session aSession);

        public delegate void SafeNetSlotAction(Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Slot aSlot);

        /// <summary>
        /// Static, so it is shared by all instances: constructing a helper with new session data
        /// changes what every existing helper uses.
        /// </summary>
        private static TokenSessionData _sessionData;

        private Session _session;

        /// <summary>
        /// A null argument keeps the session data already stored, so an instance built with null
        /// works on the last non-null data given.
        /// </summary>
        public TokenManagerHelper(TokenSessionData sessionData)
        {
            if (sessionData != null)
            {
                _sessionData = sessionData;
            }
        }

        /// <summary>
        /// Opens and logs in a new session on every call and overwrites _session; nothing here
        /// reuses an earlier session.
        /// </summary>
        private Session Session(Elrelia.Signer.Enroll.Pkcs11.Slot aSlot)
        {
            _session = aSlot.Token.OpenSession(false);
            _session.Login(UserType.CKU_USER, _sessionData.Pass);
            return _session;
        }

        public static TokenManagerHelper InitTokenManager(TokenSessionData aSessionInfo)
        {
            // Unlike the constructor, this stores aSessionInfo even when it is null.
            _sessionData = aSessionInfo;
            return new TokenManagerHelper(aSessionInfo);
		}

        public void DoWithFirstSlot(SlotAction aAction)
        {
            try
            {
                var module = Module.GetInstance(_sessionData.Library);
                // The module is disposed when this block ends, after the action has run, so slot
                // objects must not be kept past the action.
                using (module)
                {
                    var slots = module.GetSlotList(true);
                    if (slots.Length == 0)
                    {
                        throw new Exception("No hay token USB conectado.");
                    }
                    if (aAction != null)
                    {
                        // _sessionData.Slot is used directly as the index, with no range check or
                        // single-token auto-selection on this path.
                        aAction(slots[_sessionData.Slot]);
                    }
                }
            }
            catch (Exception e)
            {
                TreeLogger.Instance.ReportException("Error en TokenManagerHelper - DoWithFirstSlot");
                TreeLogger.Instance.ReportException(e);
                throw e;
            }
        }


        public void DoWithFirstSlotWhileLoggedIn(SessionAction aAction)
        {
            DoWithFirstSlot((aSlot) =>
            {
                if (aAction != null)
                {
                    // A new logged-in session is created for this action alone; this method does
                    // not log it out or close it.
                    aAction(Session(aSlot));
                }
            });
        }

        public void DoWithFirstSafenetSlotWhileLoggedIn(SafeNetSessionAction aAction)
        {
            DoWithFirstSafenetSlot((aSlot) =>
            {
                // Opened as a serial read-write session, the same flags TokenManager uses.
                var session = PKCS11Token.OpenSession(aSlot, (int) (SessionFlags.CKF_SERIAL_SESSION | SessionFlags.CKF_RW_SESSION));
                // Any return code other than CKR_OK closes the sessions and stops the work.
                if (session.Login((int)UserType.CKU_USER, _sessionData.Pass) != (int) PKCS11Rv.CKR_OK)
                {
                    aSlot.CloseAllSessions();
                    throw new Exception("Not Login Complete.");
                }

                try
                {
                    if (aAction != null)
                    {
                        aAction(session);
                    }
                }
                finally
                {
                    // Runs even when the action throws: every session on the slot is closed before
                    // the logout.
                    aSlot.CloseAllSessions();
                    session.Logout();
                }
            });
        }

        public void DoWithFirstSafenetSlot(SafeNetSlotAction aAction)
        {
            try
            {
                PKCS11Token.Initialize(_sessionData.Library);
                var slots = PKCS11Token.GetSlotList(true);
                if (slots.Length == 0)
                {
                    throw new Exception("No hay token USB conectado.");
                }

                // int.MinValue means no slot was chosen, which only a single token resolves.
                if (_sessionData.Slot != int.MinValue || slots.Length > 1)
                {
                    if (_sessionData.Slot < 0 || _sessionData.Slot >= slots.Length)
                        throw new Exception("Nro de Slot incorrecto. Slots existentes: " + string.Join("-", slots));
                }
                // A single token forces the index to 0 and writes it into the shared static
                // session data, so every helper then sees Slot = 0.
                if (slots.Length == 1) {
                    //Auto
                    _sessionData.Slot = slots.Length - 1;
                }
                if (aAction != null)
                {
                    aAction(slots[_sessionData.Slot]);
                }
            }
            catch (Exception e)
            {
                TreeLogger.Instance.ReportException("Error en TokenManagerHelper - DoWithFirstSafenetSlot");
                TreeLogger.Instance.ReportException(e);
                throw e;
            }
        }

        /// <summary>
        /// The handler receives the loaded library and its full slot list; an empty list throws
        /// before the handler runs.
        /// </summary>
        public void GetAllSlot(Action<Pkcs11Library, List<Pkcs11Slot>> resultHandler)
        {
            try
            {
                // Loads the library named in the shared session data; the remaining arguments are
                // passed as null and false.
                Pkcs11Admin.Instance.LoadLibrary(
                    _sessionData.Library, null, null, false, false);
                var library = Pkcs11Admin.Instance.Library;
                var list = library.Slots;
                if (list.Count == 0)
                {
                    throw new Exception("No hay token USB conectado.");
                }
                if (resultHandler != null)
                {
                    resultHandler(library,list);
                }
            }
            catch (Exception e)
            {
                TreeLogger.Instance.ReportException("Error en TokenManagerHelper - GetAllSlot");
                TreeLogger.Instance.ReportException(e);
                throw e;
            }
        }
    }
}
