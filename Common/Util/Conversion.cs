using System;
using System.Globalization;

namespace Common.Util
{
    public static class Conversion
    {
        /// <summary>Parses decimal text; text that isn't a number gives -1.</summary>
        public static int StrToInt( string text )
        {
            int value;
            if( text != null && int.TryParse( text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value ) )
                return value;
            return -1;
        }

        /// <summary>Parses decimal text; text that isn't a number gives -1.</summary>
        public static long StrToLong( string text )
        {
            long value;
            if( text != null && long.TryParse( text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value ) )
                return value;
            return -1;
        }

        /// <summary>Local time text of a Unix timestamp in seconds.</summary>
        public static string TimestampToText( long timestamp )
        {
            DateTime time = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( timestamp );
            return time.ToLocalTime().ToString( "yyyy-MM-dd HH:mm:ss" );
        }
    }
}
