/*
 * Abstract root for buffs that hold only a tag ID and a shared BuffTagsRecorder; the buff count is
 * never stored here but read from the recorder on each call, so it reflects grants, consumption
 * and reservations.
 */
using Buff.Interface;
using Buff.BuffManagerHelpers;

namespace Buff.BuffBases
{
	public abstract class BuffBase : IBuff
	{
		private readonly string _tagID;
		private readonly BuffTagsRecorder _recorder;

		protected BuffBase(string tagID, BuffTagsRecorder recorder)
		{
			_recorder = recorder;
			_tagID = tagID;
		}

		public int GetCurrentBuffCount()
		{
			return _recorder.GetCount(_tagID);
		}

		public string GetTagID()
		{
			return _tagID;
		}

		protected BuffTagsRecorder GetTagRecorder()
		{
			return _recorder;
		}
	}
}
