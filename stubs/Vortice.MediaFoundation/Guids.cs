// Replacement of the Vortice Media Foundation binding (not served by NuGet here): the attribute keys,
// format GUIDs, values and result codes that the client uses (mfapi.h, mfidl.h, mfreadwrite.h, mftransform.h).
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class SinkWriterAttributeKeys {
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class MediaTypeAttributeKeys {
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}

public static class MediaTypeGuids {
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids {
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Argb32 = new("00000015-0000-0010-8000-00aa00389b71");
}

public static class SampleGrabberSinkAttributeKeys {
    public static readonly Guid IgnoreClock = new("0efda2c0-2b69-4e2e-ab8d-46dcbff7d25d");
}

public static class TransformAttributeKeys {
    public static readonly Guid D3D11Bindflags = new("eacf97ad-065c-4408-bee3-fdcbfd128be2");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
}

/// <summary>
/// Only Progressive is declared; Media Foundation's MFVideoInterlaceMode also has
/// field-interleaved, single-field and mixed modes, which get no name here.
/// </summary>
public enum VideoInterlaceMode {
    Progressive = 2
}

public static class ResultCode {
    public static readonly Result SampleallocatorEmpty = new(0xC00D4A3E);
}
