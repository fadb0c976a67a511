/*
 * Writes the processor's portal state to the database: it marks a portal message as processed and
 * replaces a client's onboarding parameters. Each call opens its own connection and command from
 * the AkteDbBo created in the constructor.
 */
using System.Data;
using WAC.Data;

namespace Akte.Business.RConnect.Processor;

/// <summary>The processor's own statements on the portal messages.</summary>
class SqlOperations
{
    private readonly IAkteDbBo _akteDbBo;

    internal SqlOperations(string dataPath)
    {
        // DataPath is set through the type, so it is one shared setting and the last SqlOperations
        // constructed decides it. It is assigned before AkteDbBo is created.
        ConnectionBuilder.DataPath = dataPath;
        _akteDbBo = new AkteDbBo();
    }

    /// <summary>Marks the portal message processed.</summary>
    internal void UpdateAccountingConnectedMessageStatus(int messageId)
    {
        using (var connection = _akteDbBo.CreateSqlConnection())
        using (var cmd = _akteDbBo.CreateSqlCommand("UPDATE dbo.tPortalNachricht SET IsVerarbeitet = @IsVerarbeitet WHERE Id = @Id", connection))
        {
            cmd.Parameters.Add("@IsVerarbeitet", SqlDbType.Bit).Value = true;
            cmd.Parameters.Add("@Id", SqlDbType.Int).Value = messageId;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Stores the onboarding parameters of the client's accounting connection.</summary>
    internal void PersistUploadAccountingConnectedMasterDataParams(int mandantId, string stamm, string konten, string wj)
    {
        // The batch deletes any existing row for the client before inserting, so a repeated call
        // replaces that row instead of adding a second one.
        using (var connection = _akteDbBo.CreateSqlConnection())
        using (var cmd = _akteDbBo.CreateSqlCommand("DELETE FROM dbo.tPortalOnboarding WHERE MandantId = @MandantId; " +
            "INSERT INTO dbo.tPortalOnboarding (MandantId, Stamm, Konten, Wj) VALUES (@MandantId, @Stamm, @Konten, @Wj)", connection))
        {
            cmd.Parameters.Add("@MandantId", SqlDbType.Int).Value = mandantId;
            // A null string becomes DBNull.Value and is stored as SQL NULL. Konten and Wj below
            // follow the same rule.
            cmd.Parameters.Add("@Stamm", SqlDbType.NVarChar).Value = (object)stamm ?? System.DBNull.Value;
            cmd.Parameters.Add("@Konten", SqlDbType.NVarChar).Value = (object)konten ?? System.DBNull.Value;
            cmd.Parameters.Add("@Wj", SqlDbType.NVarChar).Value = (object)wj ?? System.DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }
}
