/*
 * Provides one shared progress observer whose callbacks ignore every notification, for callers
 * that must pass an observer but track nothing.
 */
using System;
using Telmeria.Hubic.Interface;

namespace Telmeria.EvriLix
{
    internal class DummyProgressObserver : IObserver<Progress>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(Progress value) { }

        public static readonly DummyProgressObserver Instance =
            new DummyProgressObserver();
    }
}
