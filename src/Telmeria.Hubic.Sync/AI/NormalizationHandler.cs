/*
 * Filters sync changes by the Unicode normalization of their paths. Normalize and local-normalize
 * changes pass through and record their source path in NFC form. Later changes that touch a
 * recorded path are dropped. Changes with a path not in NFC are dropped and reported as a warning
 * to the message dispatcher. The recorded set lasts until Clear empties it.
 */
namespace Telmeria.Hubic.Sync.AI
{
    using System;
    using System.Collections.Generic;

    using Telmeria.Hubic.Sync.Miscellaneous;
    using Telmeria.Utility;

    public class NormalizationHandler : IPipelineElement
    {
        private ISet<string> _blacklist;

        /// <summary>
        /// Dispatcher of messages (historic, modification, ...).
        /// </summary>
        private IObserver<CoreMessage> _messageDispatcher;

        public NormalizationHandler(IObserver<CoreMessage> messageDispatcher)
        {
            this._blacklist = new HashSet<string>();
            this._messageDispatcher = messageDispatcher;
        }

        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (ch.Action == Change.ActionType.Normalize || ch.Action == Change.ActionType.LocalNormalize)
            {
                // The path is stored in NFC because the lookups below only run on paths already in
                // NFC, so both sides compare in the same form.
                this._blacklist.Add(ch.Source.RelativePath.Normalize(System.Text.NormalizationForm.FormC));
                yield return ch;
            }
            else if (ch.Source.RelativePath.IsNormalized(System.Text.NormalizationForm.FormC)
                && (ch.Destination == null || ch.Destination.RelativePath.IsNormalized(System.Text.NormalizationForm.FormC)))
            {
                // A rename or move is dropped if either end is recorded; a change with no
                // destination is judged on its source alone.
                if (!this._blacklist.Contains(ch.Source.RelativePath)
                    && (ch.Destination == null || !this._blacklist.Contains(ch.Destination.RelativePath)))
                {
                    yield return ch;
                }
                else
                {
                    Log.Main.Info("Drop change {0} on {1} => {2} because it is being normalized.", ch.Action, ch.Source.RelativePath, (ch.Destination == null) ? "<no dest>" : ch.Destination.RelativePath);
                }
            }
            else
            {
                Log.Main.Error("Drop change {0} on {1} => {2} because one of paths are not normalized.", ch.Action, ch.Source.RelativePath, (ch.Destination == null) ? "<no dest>" : ch.Destination.RelativePath);
                // The warning names the destination whenever there is one, even if only the source
                // failed the check.
                FrozenFile file = (ch.Destination == null) ? ch.Source : ch.Destination;
                this._messageDispatcher.OnNext(CoreMessage.Warning(string.Format(Translations.IGNORE_UNNORMAILZED_ITEM, file.RelativePath), CoreMessage.WellKnownMessages.Normalization, file));
            }
        }

        public bool Clear()
        {
            // Tells the caller whether anything was recorded before the set is emptied.
            bool retVal = this._blacklist.Count > 0;
            this._blacklist.Clear();
            return retVal;
        }
    }
}
