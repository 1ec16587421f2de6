/*
 * Converts text to numbers without throwing: the parse methods return null, or a caller default,
 * when the text does not parse. FormatDouble writes doubles back as text. The double path uses the
 * invariant culture, so the period is the decimal point whatever the machine's settings.
 */
using System;
using System.Xml.Linq;
using System.Globalization;

public sealed class NumericText
{ 
    public NumericText() { }

    public static Nullable<long> ParseLong(string value)
    {
        long retVal;
        // This uses the current culture and the integer style, so unlike ParseDouble a thousands
        // separator makes it fail.
        if (long.TryParse(value, out retVal))
        {
            return retVal;
        }
        else
        {
            return null;
        }
    }

    public static Nullable<double> ParseDouble(string value)
    {
        double retVal;
        // Commas are accepted as group separators, so "1,234.5" gives 1234.5, and "1e3" gives
        // 1000.
        if (double.TryParse(value, 
            NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands|NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out retVal))
        {
            return retVal;
        }
        else
        {
            return null;
        }        
    }

    public static double ParseDoubleOrDefault(string value, double defVal)
    {
        Nullable<double> converted = ParseDouble(value);

        if (converted == null)
        {
            return defVal;
        }
        else
        {
            return (double) converted;
        }          
    }
    
    public static double ParseElementDouble(XElement element, double defVal)
    {
        // A null element and an element whose text does not parse both give defVal.
        if (element != null)
        {

            return ParseDoubleOrDefault(element.Value, defVal);
            
        }
        else
        {
            return defVal;
        }
    }

    public static string FormatDouble(double val)
    {
        // This always writes five decimal places, so 2.5 becomes "2.50000".
        return val.ToString("F5", CultureInfo.InvariantCulture);
    }


}
