using System;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// This class represents the overall consistency state of the client.
    /// </summary>
    public class StateManager
    {
        #region Enums

        /// <summary>
        /// The possible states.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// The client is not yet logged in.
            /// </summary>
            NotConnected,
            /// <summary>
            /// The client is logging in.
            /// </summary>
            Connecting,
            /// <summary>
            /// The client is paused by the user.
            /// </summary>
            Paused,
            /// <summary>
            /// No pending operation.
            /// </summary>
            Idle,
            /// <summary>
            /// An operation is in progress.
            /// </summary>
            Busy
        }

        #endregion


        #region Attributes

        private State _currentState;
        private bool _isIndexing;
        private bool _isSynchronizing;
        private Option.Option _option;
        #endregion


        #region Constructors

        /// <summary>
        /// Creates a new StateManager.
        /// </summary>
        /// <param name="option">The user's options.</param>
        public StateManager(Option.Option option)
        {
            _currentState = State.NotConnected;
            _option = option;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets the current state.
        /// </summary>
        public State CurrentState
        {
            get
            {
                return _currentState;
            }
            private set
            {
                // Raises StateChangedEvent only on a real change, so setting the same state twice
                // fires nothing; the old state is captured before the field is overwritten.
                if (_currentState != value)
                {
                    State oldState = _currentState;
                    _currentState = value;
                    // Copying the delegate to a local first keeps a handler removed on another
                    // thread from turning the null check and the call into a null dereference.
                    EventHandler<StateChangedEventArgs> handler = StateChangedEvent;
                    if (handler != null)
                        handler(this, new StateChangedEventArgs(oldState, value));
                }
            }
        }

        /// <summary>
        /// Is the model indexing the cloud?
        /// </summary>
        public bool IsIndexing
        {
            get
            {
                return _isIndexing;
            }
            internal set
            {
                _isIndexing = value;
                if (value)
                {
                    CurrentState = State.Busy;
                }
                else
                {
                    SetCurrentIdleState();
                }
            }
        }

        /// <summary>
        /// Does the model synchronize?
        /// </summary>
        public bool IsSynchronizing
        {
            get
            {
                return _isSynchronizing;
            }
            internal set
            {
                _isSynchronizing = value;
                if (value)
                {
                    CurrentState = State.Busy;
                }
                else
                {
                    SetCurrentIdleState();
                }
            }
        }

        /// <summary>
        /// Is the client paused?
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _option.IsPaused;
            }
            set
            {
                // The pause flag lives in the options and is saved at once, so it survives a
                // restart.
                _option.IsPaused = value;
                _option.Save();

                SetCurrentIdleState();
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// Invoked when the current state changes.
        /// <see cref="CurrentState"/>
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChangedEvent;

        #endregion


        #region Internal Methods

        /// <summary>
        /// Sets the current state according to the login progress.
        /// </summary>
        internal void SetLoginState(State newState)
        {
            // Any state past Connecting means login finished, so the state is recomputed from the
            // pause and work flags instead of being taken as given.
            if (newState == State.NotConnected || newState == State.Connecting)
                CurrentState = newState;
            else
                SetCurrentIdleState(true);
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Unless isOffline is true, this never leaves NotConnected or Connecting; only the login
        /// path passes true, so flag changes cannot mark a logged-out client as Idle.
        /// </summary>
        private void SetCurrentIdleState(bool isOffline = false)
        {
            // Relies on enum order: NotConnected and Connecting sort below Paused, Idle and Busy.
            if (!isOffline && CurrentState <= State.Connecting)
                return;

            // Pausing wins over any indexing or synchronizing flag.
            if (IsPaused)
                CurrentState = State.Paused;
            else if (CurrentState <= State.Paused || !IsIndexing && !IsSynchronizing)
                CurrentState = State.Idle;
        }

        #endregion
    }
}
