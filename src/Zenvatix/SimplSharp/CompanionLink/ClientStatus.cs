/*
 * Holds seven read-only status flags. Each has a public getter and an internal setter, so only
 * code in the same assembly can change them. CLinkSPlus.OnStatusChanged reads all seven and sends
 * each to SIMPL+ as 1 or 0.
 */
namespace Zenvatix.SimplSharp.CompanionLink
{
    public class ClientStatus
    {
        #region Constructor
        /// <summary>
        /// Every flag starts false, the bool default, until its setter is called.
        /// </summary>
        public ClientStatus()
        {
        }
        #endregion

        #region ConfigIsOk
        private bool configIsOk;

        public bool ConfigIsOk
        {
            get
            {
                return this.configIsOk;
            }
        }

        /// <summary>
        /// Setters only store the value and raise nothing, so a change is seen only when the object
        /// is next read.
        /// </summary>
        internal void SetConfigIsOk(bool value)
        {
            this.configIsOk = value;
        }
        #endregion

        #region InTrialMode

        private bool inTrialMode;

        public bool InTrialMode
        {
            get
            {
                return this.inTrialMode;
            }
        }

        internal void SetInTrialMode(bool value)
        {
            this.inTrialMode = value;
        }
        #endregion

        #region LicenceIsOk

        private bool licenceIsOk;

        public bool LicenceIsOk
        {
            get
            {
                return this.licenceIsOk;
            }
        }

        internal void SetLicenceIsOk(bool value)
        {
            this.licenceIsOk = value;
        }

        #endregion

        #region AppleTvFound

        private bool appleTvFound;

        public bool AppleTvFound
        {
            get
            {
                return this.appleTvFound;
            }
        }

        internal void SetAppleTvFound(bool value)
        {
            this.appleTvFound = value;
        }

        #endregion

        #region AppleTvConnected

        private bool appleTvConnected;

        public bool AppleTvConnected
        {
            get
            {
                return this.appleTvConnected;
            }
        }

        internal void SetAppleTvConnected(bool value)
        {
            this.appleTvConnected = value;
        }

        #endregion

        #region AppleTvVerified

        private bool appleTvVerified;

        public bool AppleTvVerified
        {
            get
            {
                return this.appleTvVerified;
            }
        }

        internal void SetAppleTvVerified(bool value)
        {
            this.appleTvVerified = value;
        }

        #endregion

        #region AppleTvActive

        private bool appleTvActive;

        /// <summary>
        /// CLinkSPlus sends this flag as UpdateAppleTvSessionActive; the other six keep their names
        /// on that side.
        /// </summary>
        public bool AppleTvActive
        {
            get
            {
                return this.appleTvActive;
            }
        }

        internal void SetAppleTvActive(bool value)
        {
            this.appleTvActive = value;
        }

        #endregion

    }

}
