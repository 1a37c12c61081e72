/*
 * Builds keyed, reversible encodings on MD5. Mix XORs bytes with a key stream derived from the
 * key. The Shuffle variants also reorder the mixed bytes by a permutation that depends on the key
 * and the byte count. Each decrypt method undoes its encrypt's steps in reverse order. Text
 * becomes bytes as UTF-8 and back, and hex is the form passed between encrypt and decrypt.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Common.Util
{
    /// <summary>
    /// Hashes and the keyed, reversible Mix encodings used on the wire. Mix output is lower-case
    /// hex, so it goes into a query string or an XML attribute as it is.
    /// </summary>
    public static class Crypt
    {
        /// <summary>
        /// A null text is hashed as the empty string.
        /// </summary>
        public static byte[] MD5hash( string text )
        {
            using( MD5 md5 = MD5.Create() )
            {
                return md5.ComputeHash( StringToByteArray( text ?? "" ) );
            }
        }

        /// <summary>
        /// Writes two lower-case digits per byte, so { 0x0A, 0xFF } gives "0aff".
        /// </summary>
        public static string ByteArrayToHexString( byte[] bytes )
        {
            StringBuilder sb = new StringBuilder( bytes.Length * 2 );
            foreach( byte b in bytes )
                sb.Append( b.ToString( "x2" ) );
            return sb.ToString();
        }

        public static byte[] StringToByteArray( string text )
        {
            return Encoding.UTF8.GetBytes( text );
        }

        public static string ByteArrayToString( byte[] bytes )
        {
            return Encoding.UTF8.GetString( bytes );
        }

        public static string MD5MixEncrypt( string value, string key )
        {
            return ByteArrayToHexString( Mix( StringToByteArray( value ?? "" ), key ) );
        }

        /// <summary>
        /// XOR with the same key stream twice restores the input, so decrypting is the same Mix
        /// applied to the hex-decoded bytes.
        /// </summary>
        public static string MD5MixDecrypt( string value, string key )
        {
            return ByteArrayToString( Mix( HexStringToByteArray( value ), key ) );
        }

        /// <summary>
        /// Mixes first and then permutes; output position i takes the mixed byte at order[i].
        /// </summary>
        public static string ShuffleMixEncrypt( string value, string key )
        {
            byte[] mixed = Mix( StringToByteArray( value ?? "" ), key );
            int[] order = Shuffle( mixed.Length, key );
            byte[] result = new byte[ mixed.Length ];
            for( int i = 0; i < mixed.Length; i++ )
                result[ i ] = mixed[ order[ i ] ];
            return ByteArrayToHexString( result );
        }

        /// <summary>
        /// The permutation depends only on the key and the byte count, which is the hex length / 2,
        /// so the same order is rebuilt here. mixed[order[i]] = shuffled[i] inverts the encrypt
        /// step before unmixing.
        /// </summary>
        public static string ShuffleMixDecrypt( string value, string key )
        {
            byte[] shuffled = HexStringToByteArray( value );
            int[] order = Shuffle( shuffled.Length, key );
            byte[] mixed = new byte[ shuffled.Length ];
            for( int i = 0; i < shuffled.Length; i++ )
                mixed[ order[ i ] ] = shuffled[ i ];
            return ByteArrayToString( Mix( mixed, key ) );
        }

        // XORs the data with a key stream of MD5( key + block number ) blocks.
        private static byte[] Mix( byte[] data, string key )
        {
            byte[] result = new byte[ data.Length ];
            byte[] block = null;
            for( int i = 0; i < data.Length; i++ )
            {
                // A new 16-byte block is hashed every 16 bytes. Bytes 0–15 use MD5(key + ":0"),
                // and byte 17 uses byte 1 of MD5(key + ":1"). The output is always as long as the
                // input.
                if( i % 16 == 0 )
                    block = MD5hash( key + ":" + ( i / 16 ) );
                result[ i ] = ( byte ) ( data[ i ] ^ block[ i % 16 ] );
            }
            return result;
        }

        // A permutation of 0..length-1 drawn from MD5( key + length ).
        private static int[] Shuffle( int length, string key )
        {
            int[] order = new int[ length ];
            for( int i = 0; i < length; i++ )
                order[ i ] = i;
            byte[] seed = MD5hash( key + "#" + length );
            // Swaps from the end down, taking j from two seed bytes read as a 16-bit number mod (i
            // + 1). If seed[3] is 1 and seed[10] is 2, then i = 3 gives 258 % 4 = 2. A length of 0
            // or 1 leaves the identity order.
            for( int i = length - 1; i > 0; i-- )
            {
                int j = ( ( seed[ i % 16 ] << 8 ) | seed[ ( i + 7 ) % 16 ] ) % ( i + 1 );
                int tmp = order[ i ];
                order[ i ] = order[ j ];
                order[ j ] = tmp;
            }
            return order;
        }

        private static byte[] HexStringToByteArray( string hex )
        {
            if( hex == null )
                return new byte[ 0 ];
            // An odd-length string drops its last character, and a pair that isn't hex throws
            // FormatException.
            byte[] bytes = new byte[ hex.Length / 2 ];
            for( int i = 0; i < bytes.Length; i++ )
                bytes[ i ] = Convert.ToByte( hex.Substring( i * 2, 2 ), 16 );
            return bytes;
        }
    }
}
