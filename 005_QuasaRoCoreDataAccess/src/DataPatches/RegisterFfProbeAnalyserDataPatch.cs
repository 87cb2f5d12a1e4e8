/*
 * Replaces the registered ffmpeg media analyser with the FfProbe analyser. The first registration
 * matching the old type is unregistered, and the FfProbe type is registered with priority 14
 * unless it is already in the list.
 */
using System;
using System.Linq;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class RegisterFfProbeAnalyserDataPatch : IDataPatch
	{
		public int Version
		{
			get { return 53; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			var ar = IVObjectFactory.GetInstance<IMediaAnalyserRepository>();
			var list = ar.GetAllMediaAnalyserTypes();
			// Remove the ffmpeg analyser
			var ffmpeg = list.FirstOrDefault(m => m.Type.Contains("QuasaRo.Core.Conversion.MediaAnalyser,"));
			if (ffmpeg != null)
				ar.UnregisterMediaAnalyser(ffmpeg.MediaAnalyserTypeId);
			if (list.FirstOrDefault(m => m.Type.Contains("QuasaRo.Core.Conversion.FfProbeAnalyser,")) == null)
				ar.RegisterMediaAnalyser(new DbMediaAnalyserType //Use Type because this dll is not dependent on Conversion class
					{ Type = "QuasaRo.Core.Conversion.FfProbeAnalyser,QuasaRo.Core.Conversion", Priority = 14 });
		}
	}
}
