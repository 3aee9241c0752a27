/*
 * Formats dates for SQL from date parts or a DateTime, and exposes DBDateFormat.
 */
namespace GallaTor.Data;

public interface IDbDateFormatting
{
    string DBDateFormat { get; }

    string FormatSqlDate(int year, int month, int day, int hour, int minute, int second);

    string FormatSqlDate(int year, int month, int day);

    string FormatSqlDate(DateTime dt);
}
