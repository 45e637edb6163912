using System;
using System.Windows.Forms;

namespace VDISupport
{
    /// <summary>
    /// A RichTextBox that can serve as a label: with Selectable false it takes no focus and keeps
    /// no selection.
    /// </summary>
    public class RichTextBoxEx : RichTextBox
    {
        private bool _selectable = true;

        public bool Selectable
        {
            get => _selectable;
            set
            {
                _selectable = value;
                SetStyle(ControlStyles.Selectable, value);
            }
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            if (!_selectable && SelectionLength > 0)
                SelectionLength = 0;
            base.OnSelectionChanged(e);
        }
    }
}
