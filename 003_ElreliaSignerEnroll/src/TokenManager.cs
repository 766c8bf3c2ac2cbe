/*
 * Runs caller-supplied actions against a PKCS#11 token slot or a logged-in session along two
 * paths: a module path that keeps one module and one logged-in session in static fields, and a
 * SafeNet path that initializes the library and opens a new session on every call. The
 * WhileLoggedIn methods wrap the matching slot methods, so the slot lookup and its errors come
 * before login. Because the cached state is static, every instance shares it until CloseSession
 * logs out, disposes the module and clears both fields. Failures in the slot methods are reported
 * to TreeLogger and rethrown.
 */
using System;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet;
using Slot = Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Slot;

namespace Elrelia.Signer.Enroll
{
    public class TokenManager
    {
        public delegate void SessionAction(Session aSession);

        public delegate void SlotAction(Elrelia.Signer.Enroll.Pkcs11.Slot aSlot);

        public delegate void SafeNetSessionAction(Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Session aSession);

        public delegate void SafeNetSlotAction(Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet.PKCS11Token.Slot aSlot);

        /// <summary>
        /// Shared by every instance; GetSession sets it on the first login, and only CloseSession
        /// clears it.
        /// </summary>
        private static Session _session;
        /// <summary>
        /// GetModule loads this once from the first caller's Library path, and later calls reuse it
        /// whatever Library they pass, until CloseSession.
        /// </summary>
        private static Module _module;

        private TokenManager()
        {
        }

        /// <summary>
        /// Each call returns a new instance, but all instances work on the same static module and
        /// session.
        /// </summary>
        public static TokenManager InitTokenManager()
        {
            return new TokenManager();
        }

        public void DoWithFirstSlot(TokenSessionData sessionData, SlotAction aAction)
        {
            try
            {
                var slots = GetModule(sessionData).GetSlotList(true);
                if (slots.Length == 0)
                {
                    throw new Exception("No hay token USB conectado.");
                }
                if (aAction != null)
                {
                    // sessionData.Slot is used directly as the index here, with no auto-selection
                    // for a single token as the SafeNet path has.
                    aAction(slots[sessionData.Slot]);
                }
            }
            catch (Exception e)
            {
                TreeLogger.Instance.ReportException("Error en TokenManager - DoWithFirstSlot");
                TreeLogger.Instance.ReportException(e);
                throw e;
            }
        }

        public void DoWithFirstSlotWhileLoggedIn(TokenSessionData sessionData, SessionAction aAction)
        {
            DoWithFirstSlot(sessionData, (aSlot) =>
            {
                if (aAction != null)
                {
                    // GetSession returns the cached session once one exists, so this slot and the
                    // PIN matter only on the first login.
                    aAction(GetSession(aSlot, sessionData));
                }
            });
        }

        public void DoWithFirstSafenetSlotWhileLoggedIn(TokenSessionData sessionData, SafeNetSessionAction aAction)
        {
            DoWithFirstSafenetSlot(sessionData, (aSlot) =>
            {
                // This path caches nothing: each call opens a new serial read-write session and
                // logs in again.
                var session = PKCS11Token.OpenSession(aSlot, (int) (SessionFlags.CKF_SERIAL_SESSION | SessionFlags.CKF_RW_SESSION));
                if (session.Login((int)UserType.CKU_USER, sessionData.Pass) != (int) PKCS11Rv.CKR_OK)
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
                    // Runs even when the action throws: every session on the slot is closed, then
                    // the session logs out.
                    aSlot.CloseAllSessions();
                    session.Logout();
                }
            });
        }

        public void DoWithFirstSafenetSlot(TokenSessionData sessionData, SafeNetSlotAction aAction)
        {
            try
            {
                PKCS11Token.Initialize(sessionData.Library);
                var slots = PKCS11Token.GetSlotList(true);
                if (slots.Length == 0)
                {
                    throw new Exception("No hay token USB conectado.");
                }

                // int.MinValue means no slot was chosen, which only a single token resolves.
                if (sessionData.Slot != int.MinValue || slots.Length > 1)
                {
                    if (sessionData.Slot < 0 || sessionData.Slot >= slots.Length)
                        throw new Exception("Nro de Slot incorrecto. Slots existentes: " + string.Join("-", slots));
                }
                // With exactly one token the index is forced to 0 and written back into
                // sessionData, so later calls reuse it. For example, Slot = int.MinValue with one
                // token skips the range check and becomes 0; with two tokens the same value fails
                // the check and throws.
                if (slots.Length == 1)
                {
                    //Auto
                    sessionData.Slot = slots.Length - 1;
                }
                if (aAction != null)
                {
                    aAction(slots[sessionData.Slot]);
                }
            }
            catch (Exception e)
            {
                TreeLogger.Instance.ReportException("Error en TokenManager - DoWithFirstSafenetSlot");
                TreeLogger.Instance.ReportException(e);
                throw e;
            }
        }


        public void CloseSession(TokenSessionData sessionData)
        {
            try
            {
                // Any exception from the logout is ignored, so the module and session data are
                // still released.
                _session.Logout();
            }
            catch
            {
            }

            // Clearing both statics makes the next GetModule and GetSession load a new module and
            // log in again.
            _session = null;
            _module.Dispose();
            _module = null;
            sessionData.CloseSession();
            sessionData = null;
        }

        private Session GetSession(Elrelia.Signer.Enroll.Pkcs11.Slot slot, TokenSessionData sessionData)
        {
            // The session is cached in a static field once logged in and reused for every later call
            // and every TokenManager instance. The PIN is used only on the first successful login,
            // until CloseSession clears the field.
            if (_session == null)
            {
                Session session = slot.Token.OpenSession(false);
                session.Login(UserType.CKU_USER, sessionData.Pass);
                _session = session;
            }
            return _session;
        }
        private Module GetModule(TokenSessionData sessionData)
        {
            if (_module == null)
            {
                _module = Module.GetInstance(sessionData.Library);
            }
            return _module;
        }

    }
}
