/*
 * Returns without processing when the single-program ownership check fails. Otherwise it runs one
 * processor pass and releases the ownership in a finally block, even when that pass throws.
 */
namespace PCGeneric
{
    class Program
    {
        static void Main(string[] args)
        {
            EVVOVANTools.Mutex mutex = new EVVOVANTools.Mutex();

            if (!mutex.singleProgramOwnershipCheck())
            {
                return;
            }

            try
            {
                PCGenericProcessor pp = new PCGenericProcessor();
                pp.process();
            }
            finally
            {
                mutex.release();
            }
        }
    }
}
