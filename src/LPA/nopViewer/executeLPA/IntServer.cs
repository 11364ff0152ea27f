/*
 * Wraps a native engine library in a process-wide singleton that holds one session id. loadProlog
 * starts the session once and stores the positive id it returns. initGoal, callGoal, tellGoal and
 * exitGoal all pass that id: initGoal opens a query, repeated callGoal calls pull replies, and
 * exitGoal closes it. Strings go out as UTF-16 bytes, and replies come back as UTF-16 strings read
 * from native pointers. haltProlog ends the session and resets the id to 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace executeLPA
{
    public sealed class IntServer
    {
        /// <summary>
        /// volatile so the unlocked null check in Instance sees a fully built object that another
        /// thread published.
        /// </summary>
        private static volatile IntServer instance;
        private static object syncRoot = new Object();
        
        /// <summary>
        /// Session id, where 0 means no session is loaded. Every user of the singleton shares it.
        /// </summary>
        private uint id;

        private class NativeMethods
        {
            private const string DLL = "Int386w.dll";

            [DllImport(DLL)]
            public static extern int LoadProlog(byte[] command, uint buf, uint unicode, uint tickle);

            [DllImport(DLL)]
            public static extern IntPtr CallGoal(uint id);

            [DllImport(DLL)]
            public static extern uint ExitGoal(uint id);

            [DllImport(DLL)]
            public static extern uint HaltProlog(uint id);

            [DllImport(DLL)]
            public static extern IntPtr InitGoal(uint id, byte[] Goal);

            [DllImport(DLL)]
            public static extern IntPtr TellGoal(uint id, byte[] Tell);
        }


        private IntServer()
        {
        }

        public static IntServer Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second check inside the lock stops two threads that both passed the
                        // first check from each creating an instance.
                        if (instance == null)
                            instance = new IntServer();
                    }
                }

                return instance;
            }
        }

        
        public int loadProlog(string command="", uint bufsize=0)
        {
            int retval;
            // Once a session exists, later calls return the stored id without loading again, so
            // command and bufsize are then ignored.
            if (id == 0)
            {
                retval = NativeMethods.LoadProlog(Encoding.Unicode.GetBytes(command), bufsize, 1, 0);
                // A zero or negative result is returned but not stored, so id stays 0 and the next
                // call tries to load again.
                if (retval > 0)
                {
                    id = (uint)retval;
                }
            }
            else
            {
                retval = (int)id;
            }

            return retval;
        }

        public string initGoal(string Goal)
        {
            byte[] cmd = Encoding.Unicode.GetBytes(Goal);
            IntPtr initStatus = NativeMethods.InitGoal(id, cmd);
            return Marshal.PtrToStringUni(initStatus);
        }

        public string callGoal()
        {
            return Marshal.PtrToStringUni(NativeMethods.CallGoal(id));
        }

        public string tellGoal(string tell)
        {
            return Marshal.PtrToStringUni(NativeMethods.TellGoal(id, Encoding.Unicode.GetBytes(tell)));
        }

        public uint exitGoal()
        {
            return NativeMethods.ExitGoal(id);
        }

        public uint haltProlog()
        {
            uint result = NativeMethods.HaltProlog(id);
            // Resetting the id lets a later loadProlog start a fresh session.
            id = 0;
            return result;
        }
    }
}
