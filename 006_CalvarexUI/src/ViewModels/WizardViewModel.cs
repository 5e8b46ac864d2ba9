/*
 * Bindable state for a wizard window: title, description and warning text, button captions,
 * callbacks and page position. Each setter raises change notifications that WizardDialog and XAML
 * bindings react to. The derived Show properties are computed from their backing fields, so the
 * setters also announce those names. Setting Active to true or false is what makes a WizardDialog
 * show or hide.
 */
using System;

namespace Calvarex.UI.ViewModels
{
    public class WizardViewModel : ViewModelBase
    {
        /// <summary>
        /// -1 means no page count; while this or PageIndex is -1, ShowPages is false.
        /// </summary>
        private int mPageCount = -1;
        private int mPageIndex = -1;

        private string mTitleText;
        private string mDescriptionText;
        private string mWarningText;
        private string mCancelButtonText;
        private string mNextButtonText;
        private bool mEnableNextButton;
        private EventHandler mCancelCallback;
        private EventHandler mNextCallback;
        protected bool _active; // default show = false


        public string TitleText
        {
            get
            {
                return mTitleText;
            }
            set
            {
                // Notification fires only when the text actually changes; string != compares
                // content, not references.
                if (mTitleText != value)
                {
                    mTitleText = value;
                    this.NotifyPropertyChanged("TitleText");
                }
            }
        }

        public string DescriptionText
        {
            get
            {
                return mDescriptionText;
            }
            set
            {
                if (mDescriptionText != value)
                {
                    mDescriptionText = value;
                    this.NotifyPropertyChanged("DescriptionText");
                }
            }
        }

        public string WarningText
        {
            get
            {
                return mWarningText;
            }
            set
            {
                if (mWarningText != value)
                {
                    mWarningText = value;
                    this.NotifyPropertyChanged("WarningText");
                    // ShowWarning depends on this text, so its change is announced too; a null
                    // warning turns it false, while an empty string still counts as shown.
                    this.NotifyPropertyChanged("ShowWarning");
                }
            }
        }

        public bool ShowWarning
        {
            get
            {
                return (mWarningText != null);
            }
        }

        public string CancelButtonText
        {
            get
            {
                // A null caption falls back to "Cancel"; an empty string is returned as is.
                return mCancelButtonText == null ? "Cancel" : mCancelButtonText;
            }
            set
            {
                if (mCancelButtonText != value)
                {
                    mCancelButtonText = value;
                    this.NotifyPropertyChanged("CancelButtonText");
                }
            }
        }

        public string NextButtonText
        {
            get
            {
                // Falls back to "Next" when no caption has been set.
                return mNextButtonText==null ? "Next" : mNextButtonText;
            }
            set
            {
                if (mNextButtonText != value)
                {
                    mNextButtonText = value;
                    NotifyPropertyChanged("NextButtonText");
                }
            }
        }

        public bool EnableNextButton
        {
            get
            {
                return mEnableNextButton;
            }
            set
            {
                // No equality check here, so every assignment notifies, even with the same value.
                mEnableNextButton = value;
                this.NotifyPropertyChanged("EnableNextButton");
            }
        }

        public EventHandler CancelCallback
        {
            get
            {
                return mCancelCallback;
            }
            set
            {
                mCancelCallback = value;
                NotifyPropertyChanged("CancelCallback");
                // ShowCancel becomes false when null is assigned and true for any handler, so it
                // is announced with the callback.
                NotifyPropertyChanged("ShowCancel");
            }
        }

        public bool ShowCancel
        {
            get { return mCancelCallback != null; }
        }

        public EventHandler NextCallback
        {
            get
            {
                return mNextCallback;
            }
            set
            {
                mNextCallback = value;
                NotifyPropertyChanged("NextCallback");
                // ShowNext follows whether a handler is assigned, so it is announced with the
                // callback.
                NotifyPropertyChanged("ShowNext");
            }
        }

        public bool ShowNext
        {
            get { return mNextCallback != null; }
        }

        public int PageCount
        {
            get
            {
                return mPageCount;
            }
            set
            {
                if (mPageCount != value)
                {
                    mPageCount = value;
                    NotifyPropertyChanged("PageCount");
                    // ShowPages reads both page fields, so both the PageCount and PageIndex
                    // setters announce it.
                    NotifyPropertyChanged("ShowPages");
                }
            }
        }

        public int PageIndex
        {
            get
            {
                return mPageIndex;
            }
            set
            {
                if (mPageIndex != value )
                {
                    mPageIndex = value;
                    NotifyPropertyChanged("PageIndex");
                    NotifyPropertyChanged("ShowPages");
                }
            }
        }

        public bool ShowPages
        {
            get
            {
                // Example: PageCount 5 with PageIndex still -1 gives false; setting PageIndex to 2
                // makes it true.
                return ((mPageIndex != -1) && (mPageCount != -1));
            }
        }

        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                // Always notifies, even when the value is unchanged, so setting Active to true
                // again re-runs WizardDialog's show check.
                _active = value;
                NotifyPropertyChanged("Active");
            }
        }

        public WizardViewModel()
        {
        }
    }
}
