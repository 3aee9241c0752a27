/*
 * Supplies a connection string, plus a separate form meant for logs.
 */
namespace GallaTor.Data;

public interface IDbConnectionString
{
    string GetConnectionString();

    string GetSecuredConnectionStringForLog();
}
