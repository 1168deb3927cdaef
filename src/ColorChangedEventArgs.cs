/*
 * Event data that carries one colour in both RGB and HSV form, set once in the constructor and
 * exposed through read-only properties.
 */
using System;

public class ColorChangedEventArgs : EventArgs
{
    // RGB portion
    private ColorHandler.RGB mRGB;

    // HSV portion
    private ColorHandler.HSV mHSV;

    public ColorChangedEventArgs(ColorHandler.RGB RGB, ColorHandler.HSV HSV)
    {
        // RGB portion
        mRGB = RGB;

        // HSV portion
        mHSV = HSV;
    }

    public ColorHandler.RGB RGB
    {
        get { return mRGB; }
    }

    public ColorHandler.HSV HSV
    {
        get { return mHSV; }
    }
}
