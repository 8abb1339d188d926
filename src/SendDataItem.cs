/*
 * Wraps one value for an outgoing message and turns it into bytes once through ToBytes, which
 * caches the result. The value is an integer of a set byte width, a UTF-8 string, a boolean sent
 * as a one-byte integer, or ready-made bytes.
 */
using System;

public class SendDataItem
{
    public enum Types
    {
        INT,
        STRING
    }

    Types type;
    int intValue;
    string stringValue;
    int intLength;
    byte[] byteCache;
    /// <summary>
    /// Set only by the boolean constructor, when skipIfFalse is true and the value is false;
    /// nothing in this class reads it.
    /// </summary>
    public bool skip {get; private set;}

    public SendDataItem(int val, int length = 1)
    {
        type = Types.INT;
        intValue = val;
        intLength = length;
    }

    public SendDataItem(string str)
    {
        type = Types.STRING;
        stringValue = str;
    }

    public SendDataItem(bool val, bool skipIfFalse = false)
    {
        type = Types.INT;
        intValue = val ? 1 : 0;
        intLength = 1;

        if(skipIfFalse)
        {
            if(!val)
            {
                skip = true;
            }
        }
    }

    /// <summary>
    /// Bytes given here become the cache directly, so ToBytes returns this array without any
    /// conversion.
    /// </summary>
    public SendDataItem(byte[] bytes)
    {
        byteCache = bytes;
    }

    public byte[] ToBytes()
    {
        if(byteCache == null)
        {
            switch(type)
            {
                case Types.INT:
                byteCache = Util.IntToBytes(intValue, intLength);
                break;

                case Types.STRING:
                try
                {
                    byteCache = System.Text.Encoding.UTF8.GetBytes(stringValue);
                }
                catch(System.Text.EncoderFallbackException)
                {
                    Console.WriteLine("error converting string to bytes");
                }
                break;
            }
            // A failed string encoding leaves the cache null, so it falls back to an empty array
            // and later calls return that instead of retrying.
            if(byteCache == null)
            {
                byteCache = new byte[0];
            }
        }

        return byteCache;
    }

    public override string ToString()
    {
        return "<SendDataItem " + type.ToString() + " " + intValue + " " + stringValue + ">";
    }
}
