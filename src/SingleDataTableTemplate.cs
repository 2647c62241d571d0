/*
 * Makes a single-table entity editable through the base template by wiring its create, read,
 * update, delete and copy generators to the single-table defaults at construction.
 */
using OT.COM.ArsenalDB;

namespace CounsellorBL
{
	/// <summary>
	/// One table, edited with the single-table defaults.
	/// </summary>
	public abstract class SingleDataTableTemplate<T> : ModelDataTemplate<T> where T : EntityBase, new()
	{
		protected SingleDataTableTemplate()
		{
			dgCreateCommandGenerator = createSingleCommandGeneratorDefault;
			dgReadCommandGenerator = readCommandGeneratorDefault;
			dgUpdateCommandGenerator = updateSingleCommandGeneratorDefault;
			dgDeleteCommandGenerator = deleteSingleCommandGeneratorDefault;
			dgCopyCommandGenerator = copyCommandGeneratorDefault;
		}
	}
}
