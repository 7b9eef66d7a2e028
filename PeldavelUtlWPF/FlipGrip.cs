using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Cyrofen.Utilities
{
    public enum FlipStates
    {
        fStateExpanded,
        fStateCollapsed
    }

    /// <summary>
    /// The grip on a splitter: a click flips it between expanded and collapsed, and every change
    /// of its state, also one set from code, raises FlipStateChanged. Its look comes from
    /// SharedResourceDictionary.
    /// </summary>
    public class FlipGrip : ButtonBase
    {
        public static readonly DependencyProperty FlipStateProperty = DependencyProperty.Register("FlipState", typeof(FlipStates), typeof(FlipGrip),
            new FrameworkPropertyMetadata(FlipStates.fStateExpanded, OnFlipStateChanged));

        public event EventHandler FlipStateChanged;

        public FlipStates FlipState
        {
            get { return (FlipStates)GetValue(FlipStateProperty); }
            set { SetValue(FlipStateProperty, value); }
        }

        public void Flip()
        {
            FlipState = ( FlipState == FlipStates.fStateExpanded ) ? FlipStates.fStateCollapsed : FlipStates.fStateExpanded;
        }

        protected override void OnClick()
        {
            base.OnClick();
            Flip();
        }

        private static void OnFlipStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FlipGrip grip = (FlipGrip)d;
            if ( grip.FlipStateChanged != null )
                grip.FlipStateChanged(grip, EventArgs.Empty);
        }
    }
}
