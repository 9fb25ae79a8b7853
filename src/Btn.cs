/*
 * Plain state for one clickable rectangle: bounds, label, hover and press flags, and its click
 * action.
 */
using System;
using System.Drawing;

namespace IxlaNix
{
    // одна кликабельная область
    internal class Btn
    {
        public Rectangle R;
        public string Text, Key;
        public bool Hover, Down, Enabled = true, Visible = true;
        public Action Click;
        public string Kind = "slot";
    }
}
