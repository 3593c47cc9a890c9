/*
 * Maps each tracked local file to one row of a sqlite-net table, which is named after the class
 * because no Table attribute is set. Each row refers to its folder records only by their integer
 * Ids.
 */
using System;
using SQLite;

namespace Lorvevo.Models.Database;

public class FileToSync
{
    public const int NotToSync = (int)FileToSyncStatus.NotSynched;

    /// <summary>
    /// Id stays 0 on a new object until sqlite-net inserts it, then holds the generated key.
    /// </summary>
    [PrimaryKey]
    [AutoIncrement]
    public int Id { get; set; }                    // Id interne de la base (sera auto-généré)    
	/// <summary>
	/// No foreign-key attribute is declared, so only the code that writes these Ids keeps them
	/// matching existing folder rows.
	/// </summary>
	public int SyncFolderId { get; set; }         // SyncFolder.Id
	public int FolderToSyncId { get; set; }       // FolderToSync.Id
	public string Checksum { get; set; }          // Checksum du fichier
    public int Status { get; set; }                // Statut global du fichier
    public string FileName { get; set; }           // Nom du fichier à synchroniser
    public string FolderPath { get; set; }         // Chemin du fichier côté client Finder    
    public string RemoteFileId { get; set; }       // Id du fichier distant
    public string RemoteAlbumId { get; set; }      // Id de l'album associé
	public DateTime UpdatedDate { get; set; }      // Date du dernier changement d'état
    public string User { get; set; }               // User du compte associé au sync
}
