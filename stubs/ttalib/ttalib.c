/* Stand-in for the TTA library whose functions Module1 declares: the reader and writer objects that
 * TTALib.cs declares, and the allocation pair new/delete. It hands the format's work on to Debian's
 * libavformat (TTA demuxer and muxer) and libavcodec (TTA decoder and encoder), and reads and writes
 * through the file descriptor that the C# code passes as its handle. */
#include <errno.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libavutil/intreadwrite.h>

typedef struct {
    int fd;
    int64_t offset, pos; /* where the stream begins in the file, and where it is now */
} io;

typedef struct {
    uint16_t format, channels, bits; /* the header, at the offsets TTALib.TTAReader declares */
    uint32_t rate, length;
    io file;
    AVFormatContext *demuxer;
    AVCodecContext *decoder;
    AVPacket *packet;
    AVFrame *frame;
    int *block; /* the last frame, interleaved */
    int capacity;
} TTAReader;

typedef struct {
    io file;
    AVFormatContext *muxer;
    AVCodecContext *encoder;
    AVPacket *packet;
    AVFrame *frame; /* filled up to frame_size samples before it is encoded */
    int64_t pts;
    int bits;
    bool started;
} TTAWriter;

_Static_assert(sizeof(TTAReader) <= 107, "a reader lives in 107 bytes");
_Static_assert(sizeof(TTAWriter) <= 118, "a writer lives in 118 bytes");

void *new(size_t size)
{
    return malloc(size);
}

void delete(void *ptr, size_t size)
{
    free(ptr);
}

static int io_read(void *opaque, uint8_t *buf, int size)
{
    io *file = opaque;
    ssize_t n = pread(file->fd, buf, size, file->offset + file->pos);
    if (n <= 0)
        return n == 0 ? AVERROR_EOF : AVERROR(errno);
    file->pos += n;
    return n;
}

static int io_write(void *opaque, uint8_t *buf, int size)
{
    io *file = opaque;
    ssize_t n = pwrite(file->fd, buf, size, file->offset + file->pos);
    if (n < 0)
        return AVERROR(errno);
    file->pos += n;
    return n;
}

static int64_t io_seek(void *opaque, int64_t offset, int whence)
{
    io *file = opaque;
    struct stat st;
    whence &= ~AVSEEK_FORCE;
    if (whence == AVSEEK_SIZE || whence == SEEK_END) {
        if (fstat(file->fd, &st))
            return AVERROR(errno);
        if (whence == AVSEEK_SIZE)
            return st.st_size - file->offset;
        offset += st.st_size - file->offset;
    } else if (whence == SEEK_CUR) {
        offset += file->pos;
    }
    return file->pos = offset;
}

static AVIOContext *io_open(io *file, int fd, int64_t offset, int write)
{
    unsigned char *buffer = av_malloc(4096);
    file->fd = fd;
    file->offset = offset;
    file->pos = 0;
    return buffer ? avio_alloc_context(buffer, 4096, write, file, io_read, io_write, io_seek) : NULL;
}

static void io_close(AVIOContext *pb)
{
    if (pb)
        av_freep(&pb->buffer);
    avio_context_free(&pb);
}

void TTAReaderDestruct(TTAReader *reader)
{
    AVIOContext *pb = reader->demuxer ? reader->demuxer->pb : NULL;
    avformat_close_input(&reader->demuxer);
    io_close(pb);
    avcodec_free_context(&reader->decoder);
    av_packet_free(&reader->packet);
    av_frame_free(&reader->frame);
    free(reader->block);
    reader->block = NULL;
}

TTAReader *TTAReaderConstruct(TTAReader *reader, void *handle)
{
    memset(reader, 0, sizeof *reader);
    AVFormatContext *demuxer = avformat_alloc_context();
    if (!demuxer || !(demuxer->pb = io_open(&reader->file, (int)(intptr_t)handle, 0, 0))) {
        avformat_free_context(demuxer);
        return NULL;
    }
    AVIOContext *pb = demuxer->pb;
    if (avformat_open_input(&demuxer, NULL, NULL, NULL) < 0) {
        io_close(pb); /* the failed open has freed the demuxer itself */
        return NULL;
    }
    reader->demuxer = demuxer;
    AVCodecParameters *par = demuxer->nb_streams ? demuxer->streams[0]->codecpar : NULL;
    const AVCodec *codec = avcodec_find_decoder(AV_CODEC_ID_TTA);
    if (strcmp(demuxer->iformat->name, "tta") || !par || par->codec_id != AV_CODEC_ID_TTA
        || par->extradata_size < 18 || !codec || !(reader->decoder = avcodec_alloc_context3(codec))
        || avcodec_parameters_to_context(reader->decoder, par) < 0
        || avcodec_open2(reader->decoder, codec, NULL) < 0
        || !(reader->packet = av_packet_alloc()) || !(reader->frame = av_frame_alloc())) {
        TTAReaderDestruct(reader);
        return NULL;
    }
    const uint8_t *header = par->extradata; /* "TTA1", then the fields in file order */
    reader->format = AV_RL16(header + 4);
    reader->channels = AV_RL16(header + 6);
    reader->bits = AV_RL16(header + 8);
    reader->rate = AV_RL32(header + 10);
    reader->length = AV_RL32(header + 14);
    return reader;
}

int TTAReaderGetBlock(TTAReader *reader, int **buffer)
{
    for (;;) {
        int ret = avcodec_receive_frame(reader->decoder, reader->frame);
        if (ret == 0 && reader->frame->nb_samples > 0)
            break;
        if (ret == AVERROR_EOF)
            return 0;
        if (ret == AVERROR(EAGAIN)) {
            if (av_read_frame(reader->demuxer, reader->packet) < 0) {
                ret = avcodec_send_packet(reader->decoder, NULL);
            } else {
                ret = avcodec_send_packet(reader->decoder, reader->packet);
                av_packet_unref(reader->packet);
            }
        }
        if (ret < 0)
            return -1;
    }
    AVFrame *frame = reader->frame;
    int count = frame->nb_samples * reader->channels;
    if (count > reader->capacity) {
        int *block = realloc(reader->block, count * sizeof *block);
        if (!block)
            return -1;
        reader->block = block;
        reader->capacity = count;
    }
    for (int i = 0; i < count; i++)
        reader->block[i] = frame->format == AV_SAMPLE_FMT_U8    ? frame->data[0][i] - 128
                           : frame->format == AV_SAMPLE_FMT_S16 ? ((int16_t *)frame->data[0])[i]
                                                                : ((int32_t *)frame->data[0])[i] >> (32 - reader->bits);
    av_frame_unref(frame);
    *buffer = reader->block;
    return count / reader->channels;
}

static bool encode(TTAWriter *writer, AVFrame *frame)
{
    int ret = avcodec_send_frame(writer->encoder, frame);
    while (ret >= 0) {
        ret = avcodec_receive_packet(writer->encoder, writer->packet);
        if (ret == AVERROR(EAGAIN) || ret == AVERROR_EOF)
            return true;
        if (ret >= 0) {
            av_packet_rescale_ts(writer->packet, writer->encoder->time_base, writer->muxer->streams[0]->time_base);
            ret = av_write_frame(writer->muxer, writer->packet);
        }
    }
    return false;
}

/* A new empty frame of the encoder's frame size; the encoder may keep the one it was given. */
static bool new_frame(TTAWriter *writer)
{
    AVFrame *frame = writer->frame;
    av_frame_unref(frame);
    frame->format = writer->encoder->sample_fmt;
    frame->nb_samples = writer->encoder->frame_size;
    if (av_channel_layout_copy(&frame->ch_layout, &writer->encoder->ch_layout) < 0 || av_frame_get_buffer(frame, 0) < 0)
        return false;
    frame->nb_samples = 0;
    return true;
}

static bool flush_frame(TTAWriter *writer)
{
    AVFrame *frame = writer->frame;
    frame->pts = writer->pts;
    writer->pts += frame->nb_samples;
    return encode(writer, frame) && new_frame(writer);
}

void TTAWriterDestruct(TTAWriter *writer)
{
    if (writer->started) {
        if (writer->frame->nb_samples)
            flush_frame(writer);
        encode(writer, NULL);
        av_write_trailer(writer->muxer);
    }
    if (writer->muxer)
        io_close(writer->muxer->pb);
    avformat_free_context(writer->muxer);
    writer->muxer = NULL;
    avcodec_free_context(&writer->encoder);
    av_packet_free(&writer->packet);
    av_frame_free(&writer->frame);
    writer->started = false;
}

TTAWriter *TTAWriterConstruct(TTAWriter *writer, void *handle, int offset, uint16_t format,
                              uint16_t channels, uint16_t bits, uint32_t rate, uint32_t length)
{
    memset(writer, 0, sizeof *writer);
    writer->bits = bits;
    const AVCodec *codec = avcodec_find_encoder(AV_CODEC_ID_TTA);
    AVStream *stream;
    if (!codec || avformat_alloc_output_context2(&writer->muxer, NULL, "tta", NULL) < 0
        || !(writer->muxer->pb = io_open(&writer->file, (int)(intptr_t)handle, offset, 1))
        || !(stream = avformat_new_stream(writer->muxer, NULL))
        || !(writer->encoder = avcodec_alloc_context3(codec)))
        goto fail;
    AVCodecContext *encoder = writer->encoder;
    encoder->sample_fmt = bits <= 16 ? AV_SAMPLE_FMT_S16 : AV_SAMPLE_FMT_S32;
    encoder->bits_per_raw_sample = bits;
    encoder->sample_rate = rate;
    encoder->time_base = (AVRational){1, rate};
    av_channel_layout_default(&encoder->ch_layout, channels);
    stream->time_base = encoder->time_base;
    if (avcodec_open2(encoder, codec, NULL) < 0 || avcodec_parameters_from_context(stream->codecpar, encoder) < 0
        || !(writer->packet = av_packet_alloc()) || !(writer->frame = av_frame_alloc()))
        goto fail;
    if (!new_frame(writer) || avformat_write_header(writer->muxer, NULL) < 0)
        goto fail;
    writer->started = true;
    return writer;
fail:
    TTAWriterDestruct(writer);
    return NULL;
}

bool TTAWriterProcess(TTAWriter *writer, int *samples, int count)
{
    int channels = writer->encoder->ch_layout.nb_channels;
    for (int i = 0; i < count; i++) {
        AVFrame *frame = writer->frame;
        for (int c = 0; c < channels; c++) {
            int value = samples[i * channels + c];
            if (frame->format == AV_SAMPLE_FMT_S16)
                ((int16_t *)frame->data[0])[frame->nb_samples * channels + c] = value;
            else
                ((int32_t *)frame->data[0])[frame->nb_samples * channels + c] = (uint32_t)value << (32 - writer->bits);
        }
        if (++frame->nb_samples == writer->encoder->frame_size && !flush_frame(writer))
            return false;
    }
    return true;
}
