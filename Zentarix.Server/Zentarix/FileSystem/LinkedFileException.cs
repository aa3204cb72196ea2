using Zentarix.Common;

namespace Zentarix.FileSystem {

	class LinkedFileException : ZentarixInternalException {
        
		/// <summary>
		/// Carries only a message, which is passed to ZentarixInternalException.
		/// </summary>
		public LinkedFileException(string message)
			: base(message) {
			}

		
	}
}
