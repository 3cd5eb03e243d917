/*
 * Pairs a loaded FlashFile with a display caption. ToString returns that caption, so the object
 * shows as its caption wherever its string form is used.
 */
namespace WFlash {
    internal class FlashFilename {
        #region Data Members
        private FlashFile   file;
        private string      caption;
        #endregion

        #region Construction
        public FlashFilename(FlashFile fileItem, string caption) {
            file        = fileItem;
            this.caption = caption;
        }
        #endregion

        #region Properties
        public FlashFile File {
            get { return file; }
        }
        #endregion

        #region Overrides
        public override string ToString() {
            return caption;
        }
        #endregion
    }
}
