// Stand-in for the installation's TransactionIf assembly: one public enum, whose members the data layer writes into
// dbo.fnla_const at Connect. Not the real assembly.
namespace TransactionIf
{
	public enum TransactionState
	{
		Open = 10,
		Committed = 20,
		RolledBack = 35
	}
}
