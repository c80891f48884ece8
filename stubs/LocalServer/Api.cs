// A small working replacement of the ZalvaNex API, kept in memory: the signed-in user, the Recent
// topics of every user newest first in pages, topic creation, and RTMP publish sessions for a topic's
// owner. Every call needs an access token that SignIn.cs issued.
using System.Text.RegularExpressions;
using ZalvaNex.Common;
using ZalvaNex.WindowsClient.ApiClients;

namespace LocalServer;

public sealed partial class Api(SignIn signIn, UserModel user, string rtmpUrl) {
    private readonly Lock _gate = new();
    private readonly List<Topic> _topics = new();
    private long _sequence;

    private sealed record Topic(long Sequence, Guid Id, string Title, string TitleSlug, UserModel Owner);

    public void Map(WebApplication app) {
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) => {
            var nickname = signIn.Authenticate(context.HttpContext.Request);
            if (nickname is null) return Results.Unauthorized();
            context.HttpContext.Items["nickname"] = nickname;
            return await next(context);
        });

        api.MapGet("/users/me", () => user);

        api.MapGet("/topics", (string? type, int? takeTotal, string? continuationToken) => {
            if (type != nameof(TopicListType.Recent) || takeTotal is not (> 0 and <= 100))
                return Results.BadRequest("Expected type=Recent and takeTotal from 1 to 100.");
            long before = long.MaxValue;
            if (continuationToken is not null && !long.TryParse(continuationToken, out before))
                return Results.BadRequest("Unknown continuation token.");
            List<Topic> page;
            using (_gate.EnterScope())
                page = _topics.Where(t => t.Sequence < before).OrderByDescending(t => t.Sequence)
                    .Take(takeTotal.Value + 1).ToList();
            var more = page.Count > takeTotal;
            if (more) page.RemoveAt(page.Count - 1);
            return Results.Ok(new TopicListResponse {
                Items = page.Select(t => new TopicDto {
                    Id = t.Id, Title = t.Title, TitleSlug = t.TitleSlug,
                    Owner = new TopicOwnerDto {
                        Nickname = t.Owner.Nickname, FullName = t.Owner.FullName, Title = t.Owner.Title,
                        AvatarUrl = t.Owner.AvatarUrl ?? ""
                    }
                }).ToList(),
                ContinuationToken = more ? page[^1].Sequence.ToString() : null
            });
        });

        api.MapPost("/topics", (CreateTopicModel model) => {
            if (!TopicTitleRules.HasValidLength(model.Title)) return Results.BadRequest(TopicTitleRules.LengthError);
            var title = model.Title.Trim();
            var slug = NotSlug().Replace(title.ToLowerInvariant(), "-").Trim('-');
            var topic = new Topic(0, Guid.NewGuid(), title, slug, user);
            using (_gate.EnterScope()) _topics.Add(topic = topic with { Sequence = ++_sequence });
            return Results.Ok(new TopicModel {
                Id = topic.Id, Title = topic.Title, TitleSlug = topic.TitleSlug, Owner = topic.Owner, Recordings = new()
            });
        });

        api.MapPost("/topics/{topicId:guid}/stream-publish-sessions",
            (Guid topicId, CreateStreamPublishSessionRequest request, HttpContext context) => {
                Topic? topic;
                using (_gate.EnterScope()) topic = _topics.Find(t => t.Id == topicId);
                if (topic is null) return Results.NotFound();
                if (topic.Owner.Nickname != (string)context.Items["nickname"]!) return Results.StatusCode(StatusCodes.Status403Forbidden);
                var streamKey = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());
                return Results.Ok(new CreateStreamPublishSessionResponse { PublishUrl = $"{rtmpUrl.TrimEnd('/')}/{streamKey}" });
            });
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NotSlug();
}
