/*
 * Lets a page be put into embedded mode and ask to go back.
 */
using System;

namespace TorsaTor {
    public interface IEmbedPage {
        void SetEmbedded();
        event EventHandler BackRequested;
    }
}
