/*
 * Sends a string message to named callbacks kept in a hashtable, either calling each one inline or
 * starting one new thread per callback. Subscribe, Unsubscribe and PostMessage all lock the
 * table's SyncRoot, so a post cannot interleave with registration changes. In threaded mode the
 * callback and message are packed into a struct for ExecuteMessageProc, which logs callback
 * exceptions instead of letting them escape the thread.
 */
using System;
using System.Collections;
using System.Threading;

namespace Common.Util
{
    public class SubscriptionService
    {
        private string tag;
        private Hashtable subscriberHashtable;
        private bool spawnThread;
        private long messageCounter;

        public SubscriptionService( string infoText, bool useThreads )
        {
            tag = infoText;
            spawnThread = useThreads;
            subscriberHashtable = new Hashtable();
        }

        public void Subscribe( string name, CallbackFunction func )
        {
            lock( subscriberHashtable.SyncRoot )
            {
                try
                {
                    // Hashtable.Add throws ArgumentException on a duplicate name, so the first
                    // registration is kept and the second is only logged.
                    subscriberHashtable.Add( name, func );
                }
                catch( ArgumentException cause )
                {
                    ErrorManager.LogError( ErrorManager.Level.DESCRIBED_WARN, tag + " Subscriber '" + name + "' added twice: " + cause.Message );
                }
            }
        }

        public void Unsubscribe( string name )
        {
            lock( subscriberHashtable.SyncRoot )
            {
                subscriberHashtable.Remove( name );
            }
        }

        public void PostMessage( string message )
        {
            lock( subscriberHashtable.SyncRoot )
            {
                // Iterates over a copy of the keys because an inline callback runs on this thread
                // and can re-enter the reentrant lock to Unsubscribe, which would break a live
                // enumerator.
                foreach( string key in new ArrayList( subscriberHashtable.Keys ) )
                {
                    CallbackFunction func = (CallbackFunction) subscriberHashtable[ key ];

                    // Add accepts a null delegate, so null entries are skipped here.
                    if( func != null )
                    {
                        // Counts deliveries across all posts and only names threads, so the third
                        // delivery gets "<tag> message 3".
                        messageCounter++;

                        if( spawnThread )
                        {
                            MessageThreadParams threadParams;
                            threadParams.func = func;
                            threadParams.message = message;

                            // The thread starts while the lock is held, but the callback runs
                            // later without it.
                            Thread thread = new Thread( new ParameterizedThreadStart( this.ExecuteMessageProc ) );
                            thread.Name = tag + " message " + messageCounter;
                            thread.Start( threadParams );
                        }
                        else
                            func( message );
                    }
                }
            }
        }

        private void ExecuteMessageProc( object threadParams )
        {
            try
            {
                ((MessageThreadParams) threadParams).func( ((MessageThreadParams) threadParams).message );
            }
            catch( Exception cause )
            {
                ErrorManager.LogError( ErrorManager.Level.DESCRIBED_ERROR, tag + " Exception in spawned message thread: " + cause.Message );
            }
        }

        public delegate void CallbackFunction( string message );

        private struct MessageThreadParams
        {
            public CallbackFunction func;
            public string message;
        }
    }
}
