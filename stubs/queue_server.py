#!/usr/bin/env python3
"""Stands in for the queue server. UDP at CaldeZoIP:CaldeZoPort of the program's App.config (or the
file given as the first argument): one JSON RequestModel per datagram, answered with one JSON
ResponseModel line to the sender. Its clerks and waiting tickets come from queue_data.json."""
import base64, datetime, hashlib, json, os, socket, sys
import xml.etree.ElementTree as ET

HERE = os.path.dirname(os.path.abspath(__file__))
CONFIG = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, '..', 'src', 'App.config')
SETTINGS = {add.get('key'): add.get('value') for add in ET.parse(CONFIG).iter('add')}
with open(os.path.join(HERE, 'queue_data.json'), encoding='utf-8') as f:
    DATA = json.load(f)
CLERKS = {clerk['account']: clerk for clerk in DATA['clerks']}
WAITING = list(DATA['tickets'])
WINDOWS = {}


def window(number):
    return WINDOWS.setdefault(number, {'clerk': None, 'paused': False, 'tickets': {}})


def handle(request):
    """Returns (success, message, data) for one request."""
    fields = (request.get('Cmd') or '').split(',') + ['', '', '']
    code, first, second, third = fields[:4]
    number = request.get('WinNumber')
    win = window(number)
    if code == 'Q':
        clerk = CLERKS.get(first)
        if clerk is None or clerk['password'] != second:
            return False, 'wrong account or password', None
        win['clerk'] = first
        photo = clerk['photo'].encode('utf-8')
        return True, 'logged in', {
            'Account': clerk['account'], 'UserName': clerk['name'], 'UserID': clerk['id'],
            'Job': clerk['job'], 'Sex': clerk['sex'], 'Level': clerk['level'],
            'Photo': base64.b64encode(photo).decode('ascii'), 'PhotoHash': hashlib.md5(photo).hexdigest()}
    if code == 'T':
        if not WAITING:
            return False, 'no ticket is waiting', None
        ticket = WAITING.pop(0)
        win['tickets'][ticket['ticket']] = dict(ticket, state='called')
        return True, 'called ' + ticket['ticket'], win['tickets'][ticket['ticket']]
    if code in ('P', 'F', 'S', 'B') and first not in win['tickets']:
        return False, 'ticket %s is not at window %s' % (first, number), None
    if code in ('P', 'F', 'S'):
        ticket = win['tickets'][first]
        ticket['state'] = {'P': 'recalled', 'F': 'set aside', 'S': 'in process'}[code]
        return True, first + ' ' + ticket['state'], ticket
    if code == 'B':
        if second:
            ticket = win['tickets'].pop(first)
            window(second)['tickets'][first] = dict(ticket, state='moved')
            return True, '%s moved to window %s' % (first, second), None
        if third:
            ticket = win['tickets'].pop(first)
            WAITING.append({'ticket': first, 'type': third})
            return True, '%s moved to business type %s' % (first, third), None
        return False, 'a move needs a window or a business type', None
    if code == 'E':
        win['paused'] = True
        return True, 'window %s paused' % number, None
    if code == 'L':
        if win['clerk'] is None:
            return False, 'nobody is logged in at window %s' % number, None
        win['clerk'] = None
        return True, 'window %s logged out' % number, None
    if code == 'N':
        return True, 'window %s closed with nobody logged in' % number, None
    return False, 'unknown command %r' % code, None


def main():
    address = (SETTINGS['CaldeZoIP'], int(SETTINGS['CaldeZoPort']))
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(address)
    print('queue server stand-in on %s:%d' % address, flush=True)
    while True:
        datagram, sender = sock.recvfrom(65536)
        try:
            request = json.loads(datagram.decode('utf-8'))
            success, message, data = handle(request)
        except ValueError as error:
            request, success, message, data = {}, False, 'unreadable request: %s' % error, None
        print('%s %s -> %s %s' % (sender, request.get('Cmd'), success, message), flush=True)
        reply = {'Success': success, 'Msg': message, 'Data': data, 'Session': request.get('Session'),
                 'ResponseTime': datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S')}
        sock.sendto((json.dumps(reply, ensure_ascii=False) + '\n').encode('utf-8'), sender)


if __name__ == '__main__':
    main()
