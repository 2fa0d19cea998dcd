/*
 * Reads device uploads that arrive as JSON objects in a byte stream. TryTakeFrame cuts one
 * complete top-level object off the front of the caller's receive buffer by counting braces.
 * TryParse accepts a frame only when it is a "heart" envelope whose msg holds cmd and data.
 * TryParseDigital builds on TryParse to turn getdo/getdi bit strings into a DigitalUploadSnapshot.
 * Only the buffer passed in is mutated; the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Protocol
{
    public static class JsonUploadProtocol
    {
        /// <summary>
        /// TryParse rejects longer frames, and TryTakeFrame discards from a buffer that grows past
        /// this without closing its object.
        /// </summary>
        private const int MaximumFrameLength = 16384;

        public static JsonFrameReadStatus TryTakeFrame(
            List<byte> buffer,
            out byte[] frame)
        {
            frame=null;

            if(buffer == null || buffer.Count==0)
            {
                return JsonFrameReadStatus.NotJson;
            }

            int start=0;
            while(start < buffer.Count &&
                  IsWhitespace(buffer[start]))
            {
                start++;
            }

            // Only whitespace so far: the buffer is left untouched, whitespace included, until
            // more bytes arrive.
            if(start >= buffer.Count)
            {
                return JsonFrameReadStatus.Incomplete;
            }

            // Any other leading byte gives NotJson without removing anything from the buffer.
            if(buffer[start] != (byte)'{')
            {
                return JsonFrameReadStatus.NotJson;
            }

            // Whitespace is dropped only once a '{' is confirmed, so every later index counts from
            // the opening brace.
            if(start>0)
            {
                buffer.RemoveRange(0,start);
            }

            int depth=0;
            bool insideString=false;
            bool escaped=false;

            // The scan restarts from the first byte on each call. Quotes and backslash escapes are
            // tracked so braces inside strings are ignored; UTF-8 multibyte sequences use only
            // bytes of 0x80 and above, so they never match these ASCII characters.
            for(int index=0;index<buffer.Count;index++)
            {
                byte value=buffer[index];

                if(insideString)
                {
                    if(escaped)
                    {
                        escaped=false;
                    }
                    else if(value=='\\')
                    {
                        escaped=true;
                    }
                    else if(value=='"')
                    {
                        insideString=false;
                    }
                    continue;
                }

                if(value=='"')
                {
                    insideString=true;
                    continue;
                }

                if(value=='{')
                {
                    depth++;
                    continue;
                }

                if(value=='}')
                {
                    depth--;
                    // Depth back to 0 closes the opening brace: the object is copied out and
                    // removed, and bytes after it stay for the next call. Example: {"a":{"b":1}}x
                    // yields the 13-byte object and leaves x.
                    if(depth==0)
                    {
                        frame=buffer.GetRange(0,index+1).ToArray();
                        buffer.RemoveRange(0,index+1);
                        return JsonFrameReadStatus.Complete;
                    }
                    if(depth < 0)
                    {
                        frame=new[] { buffer[0] };
                        buffer.RemoveAt(0);
                        return JsonFrameReadStatus.Invalid;
                    }
                }
            }

            // An object still open past 16384 bytes: up to its first 1024 bytes are returned and
            // only the leading '{' is removed, so the next call rescans from the following byte.
            if(buffer.Count>MaximumFrameLength)
            {
                frame=buffer.GetRange(0,Math.Min(buffer.Count,1024)).ToArray();
                buffer.RemoveAt(0);
                return JsonFrameReadStatus.Invalid;
            }

            return JsonFrameReadStatus.Incomplete;
        }

        public static bool TryParse(
            byte[] frame,
            out JsonUploadMessage message)
        {
            message=null;

            if(frame==null ||
               frame.Length<2 ||
               frame.Length>MaximumFrameLength)
            {
                return false;
            }

            try
            {
                string text=Encoding.UTF8.GetString(frame);
                var serializer=new JavaScriptSerializer();

                // JavaScriptSerializer returns a Dictionary<string,object> for a JSON object; an
                // array or scalar at the root makes the cast null.
                var root=serializer.DeserializeObject(text) as
                    Dictionary<string,object>;
                if(root==null)
                {
                    return false;
                }

                object typeValue;
                // A missing type, or any value other than "heart" ignoring case, rejects the
                // frame.
                if(!root.TryGetValue("type", out typeValue) ||
                   !String.Equals(
                       Convert.ToString(typeValue, CultureInfo.InvariantCulture),
                       "heart",
                       StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                object messageValue;
                Dictionary<string,object> body;
                if(!root.TryGetValue("msg", out messageValue) ||
                   (body=messageValue as Dictionary<string,object>)==null)
                {
                    return false;
                }

                object commandValue;
                object dataValue;
                if(!body.TryGetValue("cmd", out commandValue) ||
                   !body.TryGetValue("data", out dataValue))
                {
                    return false;
                }

                object idValue;
                // id is optional; Convert.ToString turns a missing id into an empty string.
                root.TryGetValue("id", out idValue);
                string command=Convert.ToString(
                    commandValue,
                    CultureInfo.InvariantCulture);
                string data=Convert.ToString(
                    dataValue,
                    CultureInfo.InvariantCulture);

                if(String.IsNullOrWhiteSpace(command) || data==null)
                {
                    return false;
                }

                // Command is trimmed and lower-cased, so "GetDO " matches the checks in
                // TryParseDigital; Data is only trimmed.
                message=new JsonUploadMessage
                {
                    Id=Convert.ToString(idValue, CultureInfo.InvariantCulture),
                    Command=command.Trim().ToLowerInvariant(),
                    Data=data.Trim()
                };
                return true;
            }
            catch
            {
                // Malformed JSON or any other exception becomes a false result.
                return false;
            }
        }

        public static bool TryParseDigital(
            byte[] frame,
            byte unitId,
            out DigitalUploadSnapshot snapshot)
        {
            snapshot=null;

            JsonUploadMessage message;
            if(!TryParse(frame, out message))
            {
                return false;
            }

            bool relay=String.Equals(
                message.Command,
                "getdo",
                StringComparison.Ordinal);
            bool input=String.Equals(
                message.Command,
                "getdi",
                StringComparison.Ordinal);

            if(!relay && !input)
            {
                return false;
            }

            if(String.IsNullOrEmpty(message.Data))
            {
                return false;
            }

            // One value per character, so the channel count comes from the data length and is not
            // checked here.
            bool[] values=new bool[message.Data.Length];

            for(int index=0;index<message.Data.Length;index++)
            {
                char bit=message.Data[index];
                if(bit!='0' && bit!='1')
                {
                    return false;
                }

                // getdo maps '1' to true; getdi is inverted, '0' to true. Example: getdi "0110"
                // gives [true, false, false, true]. Any other character rejects the whole frame.
                values[index]=relay
                    ? bit=='1'
                    : bit=='0';
            }

            // Timestamp is local parse time, UnitId comes from the caller rather than the message,
            // and the frame is cloned so the snapshot owns its bytes.
            snapshot=new DigitalUploadSnapshot
            {
                Timestamp=DateTime.Now,
                Kind=relay 
                    ? DigitalUploadKind.Do 
                    : DigitalUploadKind.Di,
                UnitId=unitId,
                Values=values,
                RawFrame=(byte[])frame.Clone(),
                Protocol="JSON"
            };

            return true;
        }

        private static bool IsWhitespace(byte value)
        {
            return value==0x20 ||
                   value==0x09 ||
                   value==0x0D ||
                   value==0x0A;
        }
    }
}
