/*
 * Declares mailbag persistence: asynchronous listing, insert, update and delete by record number,
 * plus lookups by id or record number that may return null.
 */
namespace qualetro.data
{
	public interface IMailbagsData
	{
		Task<int> DeleteMailbagAsync(int recNo);
		bool DeliveryServerIsUp(Mailbag mailbag);
		Task<List<Mailbag>> GetMailbagsAsync();
		Task<int> InsertMailbag(Mailbag mailbag);
		/// <summary>
		/// Address and domain checks return a bool and hand back the matched mailbag through the
		/// out parameter.
		/// </summary>
		bool IsMailbagAddress(string email, out Mailbag mailbag);
		bool IsMailbagDomain(string domain, out Mailbag mailbag);
		Task<int> UpdateMailbagAsync(Mailbag mailbag);
		bool UserValid(Mailbag mailbag, string email);
		Task<List<string>> GetMailbagIdsAsync();
		Task<Mailbag?> GetMailbagByIdAsync(string id);
		Task<Mailbag?> GetMailbagByRecNoAsync(int? recNo);
	}
}
