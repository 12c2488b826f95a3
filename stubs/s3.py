#!/usr/bin/env python3
"""Small S3 stand-in over HTTPS for PrireLix's S3Files, backed by a folder: a bucket is a folder,
a key the path below it, LastModified the file's time, ETag the quoted MD5. It answers only what
S3Files sends: ListObjectsV2 (prefix, delimiter, encoding-type=url, paging), HEAD and DELETE with
If-Match, each request's AWS Signature V4 checked against the configured key and secret.

Usage: s3.py --root DIR --port N --cert CERT --key KEY --access ID --secret SECRET [--page-size N]"""
import argparse, hashlib, hmac, os, time, urllib.parse
from email.utils import formatdate
from http.server import BaseHTTPRequestHandler
from https_server import serve
from xml.sax.saxutils import escape

def aws_quote(value, safe='-_.~'):
    return urllib.parse.quote(value, safe=safe)

def etag(path):
    with open(path, 'rb') as f:
        return '"%s"' % hashlib.md5(f.read()).hexdigest()

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, status, body=b'', headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if not any(name == 'Content-Length' for name, _ in headers):
            self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def error(self, status, code, message):
        self.reply(status, ('<?xml version="1.0" encoding="UTF-8"?>\n<Error><Code>%s</Code><Message>%s</Message></Error>' % (code, escape(message))).encode(),
                   [('Content-Type', 'application/xml')])

    def signed(self, path, query):
        """Recomputes the AWS Signature V4 of the request as received."""
        auth = self.headers.get('Authorization', '')
        if not auth.startswith('AWS4-HMAC-SHA256 '):
            return False
        fields = dict(part.strip().split('=', 1) for part in auth[len('AWS4-HMAC-SHA256 '):].split(','))
        access, date, region, service, terminator = fields['Credential'].split('/')
        if access != self.server.access or service != 's3' or terminator != 'aws4_request':
            return False
        names = fields['SignedHeaders'].split(';')
        if 'host' not in names or 'x-amz-date' not in names:
            return False
        pairs = sorted((aws_quote(urllib.parse.unquote(k)), aws_quote(urllib.parse.unquote(v))) for k, _, v in (p.partition('=') for p in query.split('&') if p))
        canonical = '\n'.join([self.command, path, '&'.join(k + '=' + v for k, v in pairs),
                               ''.join(n + ':' + ' '.join((self.headers.get(n) or '').split()) + '\n' for n in names),
                               fields['SignedHeaders'], self.headers.get('x-amz-content-sha256', '')])
        amz_date = self.headers.get('x-amz-date', '')
        scope = '/'.join([date, region, service, terminator])
        to_sign = '\n'.join(['AWS4-HMAC-SHA256', amz_date, scope, hashlib.sha256(canonical.encode()).hexdigest()])
        key = ('AWS4' + self.server.secret).encode()
        for part in (date, region, service, terminator):
            key = hmac.new(key, part.encode(), hashlib.sha256).digest()
        return amz_date.startswith(date) and hmac.compare_digest(hmac.new(key, to_sign.encode(), hashlib.sha256).hexdigest(), fields['Signature'])

    def handle_any(self):
        path, _, query = self.path.partition('?')
        if not self.signed(path, query):
            return self.error(403, 'SignatureDoesNotMatch', 'The request signature we calculated does not match the signature you provided.')
        bucket, _, key = urllib.parse.unquote(path[1:]).partition('/')
        folder = os.path.join(self.server.root, bucket)
        if not bucket or '..' in bucket.split('/') or not os.path.isdir(folder):
            return self.error(404, 'NoSuchBucket', 'The specified bucket does not exist.')
        if not key:
            if self.command != 'GET':
                return self.error(405, 'MethodNotAllowed', 'The specified method is not allowed against this resource.')
            return self.list(bucket, folder, dict(urllib.parse.parse_qsl(query, keep_blank_values=True)))
        file = os.path.join(folder, *key.split('/'))
        if '..' in key.split('/') or not os.path.isfile(file):
            return self.error(404, 'NoSuchKey', 'The specified key does not exist.')
        tag = etag(file)
        if self.headers.get('If-Match') not in (None, tag):
            return self.error(412, 'PreconditionFailed', 'At least one of the pre-conditions you specified did not hold.')
        if self.command == 'DELETE':
            os.remove(file)
            return self.reply(204)
        stat = os.stat(file)
        self.reply(200, headers=[('ETag', tag), ('Content-Length', str(stat.st_size)), ('Last-Modified', formatdate(int(stat.st_mtime), usegmt=True))])

    def list(self, bucket, folder, q):
        if q.get('list-type') != '2':
            return self.error(400, 'InvalidArgument', 'Only ListObjectsV2 is supported.')
        prefix, delimiter, encode = q.get('prefix', ''), q.get('delimiter', ''), q.get('encoding-type') == 'url'
        # As S3 does, the listing writes a space as '+' (a literal '+' as %2B).
        enc = (lambda v: urllib.parse.quote_plus(v, safe='-_.~/')) if encode else (lambda v: v)
        entries = {}
        for base, dirs, files in os.walk(folder):
            for name in files:
                full = os.path.join(base, name)
                key = os.path.relpath(full, folder).replace(os.sep, '/')
                if not key.startswith(prefix):
                    continue
                cut = key.find(delimiter, len(prefix)) if delimiter else -1
                if cut >= 0:
                    entries[key[:cut + len(delimiter)]] = None
                else:
                    entries[key] = full
        names = sorted(entries)
        token = q.get('continuation-token')
        if token is not None:
            names = [n for n in names if n > token]
        page, more = names[:self.server.page_size], len(names) > self.server.page_size
        body = ['<?xml version="1.0" encoding="UTF-8"?>\n<ListBucketResult xmlns="http://s3.amazonaws.com/doc/2006-03-01/">',
                '<Name>%s</Name><Prefix>%s</Prefix>' % (escape(bucket), escape(enc(prefix)))]
        if delimiter:
            body.append('<Delimiter>%s</Delimiter>' % escape(enc(delimiter)))
        if encode:
            body.append('<EncodingType>url</EncodingType>')
        body.append('<MaxKeys>%d</MaxKeys><KeyCount>%d</KeyCount><IsTruncated>%s</IsTruncated>' % (self.server.page_size, len(page), 'true' if more else 'false'))
        if token is not None:
            body.append('<ContinuationToken>%s</ContinuationToken>' % escape(token))
        if more:
            body.append('<NextContinuationToken>%s</NextContinuationToken>' % escape(page[-1]))
        for name in page:
            full = entries[name]
            if full is None:
                body.append('<CommonPrefixes><Prefix>%s</Prefix></CommonPrefixes>' % escape(enc(name)))
            else:
                stat = os.stat(full)
                body.append('<Contents><Key>%s</Key><LastModified>%s</LastModified><ETag>%s</ETag><Size>%d</Size><StorageClass>STANDARD</StorageClass></Contents>'
                            % (escape(enc(name)), time.strftime('%Y-%m-%dT%H:%M:%S.000Z', time.gmtime(int(stat.st_mtime))), escape(etag(full)), stat.st_size))
        body.append('</ListBucketResult>')
        self.reply(200, ''.join(body).encode(), [('Content-Type', 'application/xml')])

    do_GET = do_HEAD = do_DELETE = handle_any

    def log_message(self, *args):
        pass

def main():
    a = argparse.ArgumentParser()
    for name in ('root', 'cert', 'key', 'access', 'secret'):
        a.add_argument('--' + name, required=True)
    a.add_argument('--port', type=int, default=9443)
    a.add_argument('--page-size', type=int, default=1000)
    o = a.parse_args()
    serve(Handler, o.port, o.cert, o.key, root=o.root, access=o.access, secret=o.secret, page_size=o.page_size)

if __name__ == '__main__':
    main()
