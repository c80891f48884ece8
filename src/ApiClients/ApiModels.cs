namespace ZalvaNex.WindowsClient.ApiClients;

public enum TopicListType {
    Recent
}

public enum StreamTransport {
    Rtmp
}

public class UserModel {
    public string Nickname { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Title { get; set; } = "";
    public string? AvatarUrl { get; set; }
}

public class TopicListResponse {
    public List<TopicDto> Items { get; set; } = new();
    public string? ContinuationToken { get; set; }
}

public class TopicDto {
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string TitleSlug { get; set; } = "";
    public string SpriteUrl { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
    public TopicOwnerDto? Owner { get; set; }
    public List<TopicRecordingDto> Recordings { get; set; } = new();
}

public class TopicOwnerDto {
    public string Nickname { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Title { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}

public class TopicRecordingDto {
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
}

public class CreateTopicModel {
    public string Title { get; set; } = "";
    public List<TagModel> Tags { get; set; } = new();
    public List<InsightModel> Insights { get; set; } = new();
}

public class TagModel {
}

public class InsightModel {
}

public class TopicModel {
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string TitleSlug { get; set; } = "";
    public string? SpriteUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public UserModel Owner { get; set; } = new();
    public List<RecordingModel>? Recordings { get; set; }
}

public class RecordingModel {
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
}

public class CreateStreamPublishSessionRequest {
    public StreamTransport Transport { get; set; }
}

public class CreateStreamPublishSessionResponse {
    public string PublishUrl { get; set; } = "";
}
