using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.CustomFields;
 
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SubType
{
    
    //Date
    DatePicker,//date
    DateAndTime,//datetime

    //Number
    Number,//int32
    LongNumber,//int64
    Decimal,//decimal
    Percent,//percent

    //Text
    SingleLine,//string
    MultiLine,//mutliline

    //Time
    Hour,//time
    HourMinute,//time
    HourMinuteSecond//time
}
