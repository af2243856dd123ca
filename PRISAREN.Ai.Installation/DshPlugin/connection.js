'use strict'
const fs = require('fs')
const http = require('http')

// Reads the connection.json that PRISAREN AI writes, and the token file it names.
function readConnection(file) {
  const connection = JSON.parse(fs.readFileSync(file, 'utf8'))
  if (connection.schemaVersion !== 1 || typeof connection.url !== 'string' || typeof connection.tokenFile !== 'string') {
    throw new Error('Unsupported PRISAREN connection file: ' + file)
  }
  const token = fs.readFileSync(connection.tokenFile, 'ascii').trim()
  return {
    url: connection.url,
    token,
    editorVersion: connection.editorVersion,
    skillsDirectory: connection.skillsDirectory,
    files: connection.files || [],
  }
}

// The JSON-RPC reply in a plain JSON body or in the events of a text/event-stream body.
function parseReply(text, type) {
  if (!type.startsWith('text/event-stream')) return JSON.parse(text)
  let reply = null
  for (const event of text.split(/\r?\n\r?\n/)) {
    const data = event.split(/\r?\n/).filter(line => line.startsWith('data:')).map(line => line.slice(5).trim()).join('\n')
    if (!data) continue
    const message = JSON.parse(data)
    if ('result' in message || 'error' in message) reply = message
  }
  return reply
}

// MCP over streamable HTTP: each JSON-RPC message is POSTed to the URL with the bearer token.
class McpClient {
  constructor(connection) {
    this.connection = connection
    this.nextId = 1
    this.session = null
  }

  post(message) {
    return new Promise((resolve, reject) => {
      const body = Buffer.from(JSON.stringify(message), 'utf8')
      const headers = {
        'Content-Type': 'application/json',
        'Accept': 'application/json, text/event-stream',
        'Authorization': 'Bearer ' + this.connection.token,
        'Content-Length': body.length,
      }
      if (this.session) headers['Mcp-Session-Id'] = this.session
      const request = http.request(this.connection.url, { method: 'POST', headers }, response => {
        const chunks = []
        response.on('data', chunk => chunks.push(chunk))
        response.on('end', () => {
          if (response.headers['mcp-session-id']) this.session = response.headers['mcp-session-id']
          if (response.statusCode >= 300) return reject(new Error('PRISAREN MCP answered HTTP ' + response.statusCode))
          const text = Buffer.concat(chunks).toString('utf8')
          resolve(text.trim() ? parseReply(text, response.headers['content-type'] || '') : null)
        })
      })
      request.on('error', reject)
      request.end(body)
    })
  }

  async call(method, params) {
    const reply = await this.post({ jsonrpc: '2.0', id: this.nextId++, method, params })
    if (!reply) throw new Error('PRISAREN MCP sent no reply to ' + method)
    if (reply.error) throw new Error(reply.error.message)
    return reply.result
  }

  async initialize(clientInfo) {
    const result = await this.call('initialize', { protocolVersion: '2025-03-26', capabilities: {}, clientInfo })
    await this.post({ jsonrpc: '2.0', method: 'notifications/initialized' })
    return result
  }

  async listTools() {
    return (await this.call('tools/list', {})).tools || []
  }

  callTool(name, args) {
    return this.call('tools/call', { name, arguments: args || {} })
  }
}

module.exports = { readConnection, parseReply, McpClient }
