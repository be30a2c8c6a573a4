/*
 * Wraps a callback and up to four arguments behind IBatchDealAction, so steps with different
 * signatures can be queued together and run later through Invoke. The arguments are stored when
 * the action is built. Value types are copied at that moment, and reference types stay shared with
 * the caller. Each Invoke passes the action's own Stage first, then the stored arguments in order.
 */
using System;

namespace JalviRel.Module.Pub.Sys
{
	internal class BatchDealAction : IBatchDealAction
	{
		/// <summary>
		/// Takes only the stage number, which Invoke supplies from Stage.
		/// </summary>
		Action<int> dealFunc;
		public int Stage { get; private set; }
		public string Name { get; private set; }

		public BatchDealAction(int stage, string name, Action<int> func)
		{
			this.Stage = stage;
			this.Name = name;
			dealFunc = func;
		}

		public void Invoke()
		{
			// A null callback makes Invoke do nothing instead of throwing.
			if (dealFunc != null)
			{
				dealFunc(Stage);
			}
		}
	}

	internal class DealAction<T1> : IBatchDealAction
	{
		Action<int, T1> dealFunc;
		/// <summary>
		/// Stored at construction, so every Invoke gets the same value, however many times it runs.
		/// </summary>
		T1 param1;
		public int Stage { get; private set; }
		public string Name { get; private set; }

		public DealAction(int stage, string name, Action<int, T1> func, T1 arg1)
		{
			this.Stage = stage;
			this.Name = name;
			dealFunc = func;
			param1 = arg1;
		}

		public void Invoke()
		{
			if (dealFunc != null)
			{
				dealFunc(Stage, param1);
			}
		}
	}

	internal class DealAction<T1, T2> : IBatchDealAction
	{
		Action<int, T1, T2> dealFunc;
		T1 param1;
		T2 param2;
		public int Stage { get; private set; }
		public string Name { get; private set; }

		public DealAction(int stage, string name, Action<int, T1, T2> func, T1 arg1, T2 arg2)
		{
			this.Stage = stage;
			this.Name = name;
			dealFunc = func;
			param1 = arg1;
			param2 = arg2;
		}

		public void Invoke()
		{
			if (dealFunc != null)
			{
				dealFunc(Stage, param1, param2);
			}
		}
	}

	internal class DealAction<T1, T2, T3> : IBatchDealAction
	{
		Action<int, T1, T2, T3> dealFunc;
		T1 param1;
		T2 param2;
		T3 param3;
		public int Stage { get; private set; }
		public string Name { get; private set; }

		public DealAction(int stage, string name, Action<int, T1, T2, T3> func, T1 arg1, T2 arg2, T3 arg3)
		{
			this.Stage = stage;
			this.Name = name;
			dealFunc = func;
			param1 = arg1;
			param2 = arg2;
			param3 = arg3;
		}

		public void Invoke()
		{
			if (dealFunc != null)
			{
				dealFunc(Stage, param1, param2, param3);
			}
		}
	}

	internal class DealAction<T1, T2, T3, T4> : IBatchDealAction
	{
		Action<int, T1, T2, T3, T4> dealFunc;
		T1 param1;
		T2 param2;
		T3 param3;
		T4 param4;
		public int Stage { get; private set; }
		public string Name { get; private set; }

		public DealAction(int stage, string name, Action<int, T1, T2, T3, T4> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
		{
			this.Stage = stage;
			this.Name = name;
			dealFunc = func;
			param1 = arg1;
			param2 = arg2;
			param3 = arg3;
			param4 = arg4;
		}

		public void Invoke()
		{
			if (dealFunc != null)
			{
				dealFunc(Stage, param1, param2, param3, param4);
			}
		}
	}
}
