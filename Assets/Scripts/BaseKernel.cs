/*
 * Base for kernels tied to one process, with empty thread start and stop hooks to override.
 */
using static KVideo;
using static VFS;

	public class Kernel
	{
		protected VProcess _context;

		public Kernel(VProcess context)
		{
			_context = context;
		}

		public virtual void OnThreadStart(VThread vthread)
		{

		}

		public virtual void OnThreadStop(VThread vthread)
		{

		}
	}
