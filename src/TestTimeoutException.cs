/*
 * Declares three exception types, each of which only passes its message to the base Exception
 * constructor.
 */
using System;

namespace CalroVex
{
	class TestError : Exception
	{
        public TestError(String message) : base(message) {}
    }
    class TestTimeout : Exception
	{
		public TestTimeout(String message) : base(message) { }
	}
    class RunErrorException : Exception
	{
		public RunErrorException(String message) : base(message) { }
	}
}
