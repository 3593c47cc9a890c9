/*
 * MD5 of a file's content (lower-case hex) and the remote file that has it; a table row and
 * the checksum object of the API's answers.
 */
namespace Lorvevo.Models.Database
{
    public class Checksum
    {
        public string ChecksumStr { get; set; }
        public string FileId { get; set; }
    }
}
